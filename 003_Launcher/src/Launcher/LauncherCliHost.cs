/*
 * Entry point of the launcher process. With no arguments, or a first argument other than --game,
 * it starts the Avalonia desktop app, whose App class adds the theme and opens the main window.
 * With --game it runs one pull without a window: load settings, resolve the game folder, find the
 * hub, normalize, set the channel, pull, then print a summary. Log stamps each line and writes to
 * the console and the log file under one lock, so calls from worker threads don't interleave.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Simple;
using Outbreak.Launcher;

/// Process host of the content launcher: the start (Main + Application), the command
/// line (--game [folder]: one pull without the window) and the launcher log
/// (LogsDir/launcher.log, echoed to stdout).
internal static class LauncherCliHost
{
    private static readonly object LogGate = new object();

    [STAThread]
    public static int Main(string[] args)
    {
        Log("start " + string.Join(" ", args));
        if (args.Length == 0 || args[0] != "--game") return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
        BTO_LauncherConfig cfg = BTO_LauncherConfig.Load();
        Loc.Lang = cfg.Lang;
        // The conditional binds looser than ??, so an explicit folder argument is the only source
        // when given. A bad argument fails with no fallback; without one, the configured folder is
        // tried, then OS detection.
        string game = args.Length > 1 ? BTO_LauncherConfig.ResolveGameRoot(args[1]) : BTO_LauncherConfig.ResolveGameRoot(cfg.GameDir) ?? LauncherOs.DetectGameDir();
        if (game == null)
        {
            Console.WriteLine(args.Length > 1 ? Loc.F("--game не выглядит папкой игры: {0}", args[1]) : Loc.T("не найден gameDir (7DaysToDie.exe / 7DaysToDie.x86_64); укажи --game <папка игры>"));
            // Exit codes: 2 when no game folder is found, 1 when the pull fails, 0 on success.
            return 2;
        }
        cfg.HubUrl = MainWindow.FindHub(cfg.HubUrl, game);
        // Runs after FindHub so the hub it returns is trimmed too; the channel is then copied into
        // the client's static state before Pull reads it.
        cfg.Normalize();
        BTO_ContentClient.Channel = cfg.Channel;
        // Null UI, Log as the sink, and a cancel check that never fires, so the pull runs to the
        // end.
        BTO_ContentClient.PullResult r = BTO_ContentClient.Pull(cfg.HubUrl, game, null, Log, false, () => false);
        Console.WriteLine(Loc.F("ревизия {0}: скачано {1}, применено {2}, отложено {3}, снято {4}, не вышло {5}", r.Revision, r.Downloaded, r.Applied, r.Deferred, r.Deleted, r.Failed));
        return r.Ok ? 0 : 1;
    }

    public static void Log(string line)
    {
        string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line;
        lock (LogGate)
        {
            Console.WriteLine(text);
            // A file write failure is ignored after the console line is already out, so logging
            // never breaks its caller.
            try { File.AppendAllText(Path.Combine(BTO_LauncherPaths.LogsDir(), "launcher.log"), text + Environment.NewLine); }
            catch { }
        }
    }

    private sealed class App : Application
    {
        public override void Initialize() { Styles.Add(new SimpleTheme()); }

        public override void OnFrameworkInitializationCompleted()
        {
            IClassicDesktopStyleApplicationLifetime desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            // Only a classic desktop lifetime gets a main window.
            if (desktop != null) desktop.MainWindow = new MainWindow();
            base.OnFrameworkInitializationCompleted();
        }
    }
}
