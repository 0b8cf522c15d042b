using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Outbreak.Launcher.Desktop.Tests.WindowPagesTests))]

namespace Outbreak.Launcher.Desktop.Tests;

public sealed class WindowPagesTests
{
    static readonly string[] Pages = ["Play", "Graphics", "Audio", "Controller", "Saves", "Coop", "Mods", "Cheats", "Setup", "Launcher", "Logs", "Developer"];

    // The launcher's App on the headless platform, drawing with Skia.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [Fact]
    public async Task TheWindowShowsEachPage()
    {
        var home = Directory.CreateTempSubdirectory("outbreak-window-").FullName;
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(WindowPagesTests).Assembly);
        try
        {
            await session.Dispatch(async () =>
            {
                // As App.Start does: storage first, then the window with the program's arguments.
                var root = PlatformPaths.FindRoot(AppContext.BaseDirectory);
                Storage.Configure(root, home);
                await Storage.Initialize(root);
                var window = new MainWindow(["--data-home", home, "--static-capture"]);
                window.Show();
                Dispatcher.UIThread.RunJobs();
                foreach (var page in Pages)
                {
                    window.ShowPage(page);
                    Dispatcher.UIThread.RunJobs();
                    Assert.All(Pages, other => Assert.Equal(other == page, window.FindControl<Control>("Page" + other)!.IsVisible));
                    using var frame = window.CaptureRenderedFrame();
                    Assert.NotNull(frame);
                }
                window.Close();
                return true;
            }, CancellationToken.None);
        }
        finally
        {
            Storage.Close();
            Directory.Delete(home, true);
        }
    }

    // The background video: paused after it opens, even twice, it plays on to its end once Play is called.
    [Fact]
    public async Task BackgroundVideoPausedBeforePlayStillPlaysToItsEnd()
    {
        var folder = Directory.CreateTempSubdirectory("outbreak-video-").FullName;
        var movie = Path.Combine(folder, "clip.avi");
        using (var ffmpeg = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=64x64:rate=10", "-t", "1", "-c:v", "mpeg4", movie]))
            ffmpeg.WaitForExit();
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(WindowPagesTests).Assembly);
        await session.Dispatch(() =>
        {
            using var surface = new VideoSurface();
            var ended = false;
            surface.MediaEnded += (_, _) => ended = true;
            void Run(double seconds) { var wait = Stopwatch.StartNew(); while (!ended && wait.Elapsed.TotalSeconds < seconds) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); } }
            surface.Open(movie);
            Run(0.5);
            surface.Pause();
            surface.Pause();
            surface.Play();
            Run(8);
            Assert.True(ended);
        }, CancellationToken.None);
        Directory.Delete(folder, true);
    }
}
