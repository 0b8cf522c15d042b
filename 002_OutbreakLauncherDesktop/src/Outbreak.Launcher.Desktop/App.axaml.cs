/*
 * Starts the Avalonia desktop launcher. After the XAML loads, the app is kept alive while an async
 * startup routine runs: it may wait for a previous launcher process to exit, configures and
 * initializes storage, and enforces a single running instance through a named mutex unless a
 * diagnostic flag is passed. It then shows the main window. The Exit handler closes storage and
 * releases the mutex. Any startup failure is logged where possible, shown in a message box except
 * in smoke-launch or screenshot runs, and ends the app with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Simple;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop;

public sealed class App : Application
{
    private Mutex? singleInstance;

    static App()
    {
        // Registered once per process, this handler cancels tooltip opening on every control.
        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>(static (_, e) => e.Cancel = true);
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Explicit shutdown keeps the app running while no window exists during async startup;
            // it is switched to main-window-close once the window is shown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) =>
            {
                Storage.Close();
                singleInstance?.Dispose();
            };
            // Fire-and-forget is acceptable because Start catches every exception itself and shuts
            // the app down.
            _ = Start(desktop, desktop.Args ?? []);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Opening the lock file exclusively succeeds only when no other process has it open, so
    /// success means not held. An IOException counts as held only if the file exists, and an access
    /// denial counts as not held.
    /// </summary>
    private static bool StorageLockHeld()
    {
        string path = Path.Combine(Settings.Home, ".storage.lock");
        try
        {
            using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return File.Exists(path);
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private async Task Start(IClassicDesktopStyleApplicationLifetime desktop, string[] args)
    {
        try
        {
            static bool Diagnostic(string arg) => arg is "--screenshot" or "--probe-controller" or "--smoke-launch";

            // Expects "--wait-for-launcher-exit <pid> <start ticks>", so both values must fit
            // before the end of args. Matching the UTC start ticks avoids waiting on an unrelated
            // process that reused the pid, and the wait is capped at 15 seconds.
            int parentIndex = Array.IndexOf(args, "--wait-for-launcher-exit");
            if (parentIndex >= 0 && parentIndex + 2 < args.Length
                && int.TryParse(args[parentIndex + 1], out int parentId)
                && long.TryParse(args[parentIndex + 2], out long parentStarted))
            {
                try
                {
                    using System.Diagnostics.Process parent = System.Diagnostics.Process.GetProcessById(parentId);
                    if (parent.StartTime.ToUniversalTime().Ticks == parentStarted)
                        await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                }
                catch (Exception exit) when (exit is ArgumentException or TimeoutException or InvalidOperationException)
                {
                    // Parent already exited or its creation time was reused; continue startup.
                }
            }
            string root = PlatformPaths.FindRoot(AppContext.BaseDirectory);
            int dataHomeIndex = Array.IndexOf(args, "--data-home");
            // A missing value, or a following argument beginning with "--", is rejected rather
            // than taken as the folder.
            if (dataHomeIndex >= 0 && (dataHomeIndex + 1 >= args.Length || args[dataHomeIndex + 1].StartsWith("--")))
                throw new ArgumentException("--data-home requires a folder.");
            Storage.Configure(root, dataHomeIndex >= 0 ? args[dataHomeIndex + 1] : null);

            bool diagnostic = args.Any(Diagnostic);
            if (!diagnostic)
            {
                // The mutex is held in a field so it stays owned until the Exit handler disposes
                // it; diagnostic runs skip it and may run alongside a normal launcher.
                singleInstance = new Mutex(true, "Local\\Outbreak-Launcher", out bool owns);
                if (!owns)
                {
                    await MessageBox.Show(null, "The Outbreak launcher is already open.", "RE: Outbreak",
                        MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    desktop.Shutdown();
                    return;
                }
            }
            if (AppLayout.Packaged(root) && Updates.InstallationBusy(root))
            {
                await MessageBox.Show(null, "An update is being installed. The launcher will restart when it is ready.",
                    "RE: Outbreak", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                desktop.Shutdown();
                return;
            }

            // Any "--test-" argument or diagnostic flag disables migration.
            bool migrate = !args.Any(arg => arg.StartsWith("--test-") ||
                arg is "--smoke-launch" or "--screenshot" or "--probe-controller");
            try
            {
                await Storage.Initialize(root, migrate, null, CancellationToken.None, !diagnostic);
            }
            catch (IOException) when (!diagnostic && StorageLockHeld())
            {
                await MessageBox.Show(null, "The Outbreak launcher is already open.", "RE: Outbreak",
                    MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                desktop.Shutdown();
                return;
            }
            var window = new MainWindow(args);
            desktop.MainWindow = window;
            window.Show();
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        catch (Exception exception)
        {
            string logPath = "";
            try
            {
                // Logs go to the settings home once storage is initialized, otherwise next to the
                // executable. If writing fails, the empty path switches the message to advice
                // about a writable folder.
                string logging = Storage.Initialized ? Settings.Home : AppContext.BaseDirectory;
                Directory.CreateDirectory(logging);
                logPath = Path.Combine(logging, "launcher-error.log");
                File.WriteAllText(logPath, exception.ToString());
            }
            catch
            {
                logPath = "";
            }
            if (!args.Contains("--smoke-launch") && !args.Contains("--screenshot"))
            {
                await MessageBox.Show(null, exception.GetBaseException().Message +
                        (logPath.Length > 0 ? "\n\nDetails: " + logPath : "\n\nKeep the launcher in a folder you can write to, such as your Games folder."),
                    "RE: Outbreak", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            }
            desktop.Shutdown(1);
        }
    }
}
