using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Outbreak.Launcher.Desktop.Tests.WindowPagesTests))]

namespace Outbreak.Launcher.Desktop.Tests;

public sealed class WindowPagesTests
{
    static readonly string[] Pages = ["Play", "Graphics", "Audio", "Controller", "Saves", "Coop", "Mods", "Cheats", "Setup", "Launcher", "Logs", "Developer"];

    // The launcher's App on the headless platform, drawing with Skia.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    // Opens the window as App.Start does: storage first, then the window with the program's arguments.
    static async Task InWindow(Action<MainWindow> use)
    {
        var home = Directory.CreateTempSubdirectory("outbreak-window-").FullName;
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(WindowPagesTests).Assembly);
        try
        {
            await session.Dispatch(async () =>
            {
                var root = PlatformPaths.FindRoot(AppContext.BaseDirectory);
                Storage.Configure(root, home);
                await Storage.Initialize(root);
                var window = new MainWindow(["--data-home", home, "--static-capture"]);
                window.Show();
                Dispatcher.UIThread.RunJobs();
                use(window);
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

    [Fact]
    public Task TheWindowShowsEachPage() => InWindow(window =>
    {
        foreach (var page in Pages)
        {
            window.ShowPage(page);
            Dispatcher.UIThread.RunJobs();
            Assert.All(Pages, other => Assert.Equal(other == page, window.FindControl<Control>("Page" + other)!.IsVisible));
            using var frame = window.CaptureRenderedFrame();
            Assert.NotNull(frame);
        }
    });

    // A card being deleted holds the card controls and says so; a settings file that cannot be written is
    // reported when an asset pack, a game or a setting is chosen, not overwritten by "Ready" nor thrown out of the handler.
    [Fact]
    public Task CardDeletionAndFailedSavesShowInTheWindow() => InWindow(window =>
    {
        T Find<T>(string name) where T : Control => window.FindControl<T>(name)!;
        var status = Find<Compatibility.StatusText>("Status");

        window.ShowPage("Saves");
        Find<TextBox>("NewCardName").Text = "Spare";
        Find<TextBox>("NewCardName").RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("Memory card created.", status.Text);
        Find<Button>("DeleteCardButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Find<Button>("ConfirmDeleteCardButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(Find<Control>("CardControls").IsEnabled);
        Assert.Equal("Deleting this card...", Find<TextBlock>("CardBusyHint").Text);
        var wait = Stopwatch.StartNew();
        while (!Find<Control>("CardControls").IsEnabled && wait.Elapsed.TotalSeconds < 10) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        Assert.True(Find<Control>("CardControls").IsEnabled);

        window.settings.EnabledAssetPaks.Add("gone-pack");
        window.ShowPage("Mods");
        Directory.CreateDirectory(Path.Combine(Settings.Home, "settings.json.tmp"));
        Find<StackPanel>("ModList").Children.OfType<CheckBox>().Single(box => "gone-pack".Equals(box.Tag)).IsChecked = false;
        Assert.Contains("settings.json.tmp", status.Text);
        window.ShowPage("Play");
        status.Text = "";
        Find<ListBox>("GamePicker").SelectedIndex = 1;
        Assert.Contains("settings.json.tmp", status.Text);
        status.Text = "";
        Find<CheckBox>("Fullscreen").IsChecked = Find<CheckBox>("Fullscreen").IsChecked != true;
        Assert.StartsWith("Settings could not be saved: ", status.Text);
    });

    // The Play page builds File #1's case, which has no cover, and a drag on it turns it.
    [Fact]
    public Task ADragTurnsTheGameCase() => InWindow(window =>
    {
        var view = window.FindControl<Control>("GameCase1")!;
        var box = new PixelRect(PixelPoint.FromPoint(view.TranslatePoint(default, window)!.Value, 1), PixelSize.FromSize(view.Bounds.Size, 1));
        byte[] Picture()
        {
            Dispatcher.UIThread.RunJobs();
            using var frame = window.CaptureRenderedFrame()!;
            using var pixels = frame.Lock();
            var picture = new byte[box.Width * box.Height * 4];
            for (var y = 0; y < box.Height; y++)
                Marshal.Copy(pixels.Address + (box.Y + y) * pixels.RowBytes + box.X * 4, picture, y * box.Width * 4, box.Width * 4);
            return picture;
        }
        var resting = Picture();
        var center = box.ToRect(1).Center;
        window.MouseDown(center, MouseButton.Left);
        window.MouseMove(center + new Point(60, 0), RawInputModifiers.LeftMouseButton);
        window.MouseUp(center + new Point(60, 0), MouseButton.Left);
        Assert.NotEqual(resting, Picture());
    });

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
