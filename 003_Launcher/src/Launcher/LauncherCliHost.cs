using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Simple;
using Outbreak.Launcher;

/// Process host of the content launcher: the start (Main + Application) and the
/// launcher log (LogsDir/launcher.log, echoed to stdout).
internal static class LauncherCliHost
{
    private static readonly object LogGate = new object();

    [STAThread]
    public static int Main(string[] args)
    {
        Log("start " + string.Join(" ", args));
        return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }

    public static void Log(string line)
    {
        string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line;
        lock (LogGate)
        {
            Console.WriteLine(text);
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
            if (desktop != null) desktop.MainWindow = new MainWindow();
            base.OnFrameworkInitializationCompleted();
        }
    }
}
