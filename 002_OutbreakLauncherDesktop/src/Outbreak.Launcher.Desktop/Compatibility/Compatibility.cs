/*
 * WPF-style names and behaviours rebuilt on Avalonia, so view code can keep using properties such
 * as Visibility, ActualWidth, ToolTip and Style, plus scrolling, colours, animation, message boxes
 * and file dialogs. The extension blocks read and write ordinary Avalonia properties, and a weak
 * table holds the extra state that the Hidden visibility needs. Motion keeps one shared timer, a
 * list of in-flight runs and, for each animated target and property, a track. Each track feeds its
 * values into an animation-priority binding. MessageBox and OpenFileDialog are async, so callers
 * must await them to get the user's choice.
 */
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Outbreak.Launcher.Desktop.Compatibility;

/// <summary>
/// Carries only a class name; assigning it through the Style extension below turns it into entries
/// in Classes.
/// </summary>
public sealed record Style(string Key);

public enum Visibility { Visible, Hidden, Collapsed }

public enum MessageBoxResult { None, OK, Yes, No }

public enum MessageBoxButton { OK, YesNo }

public enum MessageBoxImage { None, Warning, Information }

// The WPF name of Avalonia's drag-and-drop event arguments.
public sealed class DragEventArgs(RoutedEvent<Avalonia.Input.DragEventArgs> routedEvent, IDataTransfer dataTransfer, Interactive target, Point position,
    KeyModifiers modifiers) : Avalonia.Input.DragEventArgs(routedEvent, dataTransfer, target, position, modifiers);

// WPF-style view properties emulated over Avalonia controls.  A tooltip is an
// attached property there, and a style key becomes a set of Classes.
public static class ViewProperties
{
    /// <summary>
    /// Being in this table is what marks a control as Hidden; the boxed value is the
    /// IsHitTestVisible it had before, so showing it again can restore that value.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> hidden = new();

    extension(Control control)
    {
        // Collapsed is IsVisible = false.  Avalonia has no stock Hidden, so it is
        // this pair: keep the preferred size, but lose hit-testing and opacity.
        public Visibility Visibility
        {
            get
            {
                // Collapsed is checked first, so a control that is still in the table but has
                // IsVisible false reads as Collapsed.
                return !control.IsVisible ? Visibility.Collapsed :
                    hidden.TryGetValue(control, out _) ? Visibility.Hidden : Visibility.Visible;
            }
            set
            {
                var isHidden = hidden.TryGetValue(control, out var hitTestVisible);
                // The hit-test state is saved only on the first change into Hidden; setting Hidden
                // twice would otherwise save the false that was just set here.
                if(value == Visibility.Hidden && !isHidden)
                {
                    hidden.Add(control, control.IsHitTestVisible);
                    control.IsHitTestVisible = false;
                    control.Opacity = 0;
                }
                else if(value != Visibility.Hidden && isHidden)
                {
                    hidden.Remove(control);
                    control.IsHitTestVisible = (bool)hitTestVisible!;
                    // ClearValue drops the local 0 rather than writing 1, so an opacity from a
                    // style or binding takes effect again.
                    control.ClearValue(Visual.OpacityProperty);
                }
                // Runs for every value: Hidden keeps IsVisible true so the control still takes
                // layout space. Hidden to Collapsed first leaves the table and restores
                // hit-testing, then sets IsVisible false.
                control.IsVisible = value != Visibility.Collapsed;
            }
        }

        // Bounds is the last arranged size, so this reads 0 until the control has been laid out.
        public double ActualWidth
        {
            get
            {
                return control.Bounds.Width;
            }
        }

        public double ActualHeight
        {
            get
            {
                return control.Bounds.Height;
            }
        }

        public object? ToolTip
        {
            get
            {
                // The global:: prefix is needed because ToolTip is also the name of the property
                // being declared here.
                return global::Avalonia.Controls.ToolTip.GetTip(control);
            }
            set
            {
                global::Avalonia.Controls.ToolTip.SetTip(control, value);
            }
        }

        public Style? Style
        {
            get
            {
                // Names starting with ':' are pseudo-classes and are skipped. After setting
                // "ModOption", Classes holds ModOption then CheatOption, and this returns
                // ModOption.
                return control.Classes.FirstOrDefault(name => !name.StartsWith(':')) is { } key ? new Style(key) : null;
            }
            set
            {
                // Null leaves the classes untouched, so assigning null cannot clear a style.
                if(value is null) return;
                // Clear drops classes added by any other code, so this setter fully replaces the
                // control's style classes.
                control.Classes.Clear();
                control.Classes.Add(value.Key);
                // A few keys also bring in a second class, so their controls also match the styles
                // written for that class.
                if(value.Key == "ModOption")
                    control.Classes.Add("CheatOption");
                if(value.Key == "GameFilePath")
                    control.Classes.Add("CoopTextInput");
                if(value.Key == "CoopStatus")
                    control.Classes.Add("Hint");
            }
        }
    }

    extension(ScrollViewer viewer)
    {
        public double VerticalOffset
        {
            get
            {
                return viewer.Offset.Y;
            }
        }

        public double HorizontalOffset
        {
            get
            {
                return viewer.Offset.X;
            }
        }

        public double ExtentHeight
        {
            get
            {
                return viewer.Extent.Height;
            }
        }
    }

    public static void ScrollToVerticalOffset(this ScrollViewer viewer, double offset)
    {
        // Negative offsets clamp to 0.
        viewer.Offset = new Vector(viewer.Offset.X, Math.Max(0, offset));
    }

    public static void ScrollToHorizontalOffset(this ScrollViewer viewer, double offset)
    {
        viewer.Offset = new Vector(Math.Max(0, offset), viewer.Offset.Y);
    }

    /// <summary>
    /// A TextBox's ScrollViewer lives in its template, so this returns null until the template has
    /// been applied. In that case the getters below read 0 and the scroll calls do nothing.
    /// </summary>
    private static ScrollViewer? Scroller(TextBox box)
    {
        return box.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
    }

    extension(TextBox box)
    {
        public double VerticalOffset
        {
            get
            {
                return Scroller(box)?.Offset.Y ?? 0;
            }
        }

        public double HorizontalOffset
        {
            get
            {
                return Scroller(box)?.Offset.X ?? 0;
            }
        }

        public double ExtentHeight
        {
            get
            {
                return Scroller(box)?.Extent.Height ?? 0;
            }
        }
    }

    public static void ScrollToVerticalOffset(this TextBox box, double offset)
    {
        var scroller = Scroller(box);
        if(scroller is not null) scroller.Offset = new Vector(scroller.Offset.X, Math.Max(0, offset));
    }

    public static void ScrollToHorizontalOffset(this TextBox box, double offset)
    {
        var scroller = Scroller(box);
        if(scroller is not null) scroller.Offset = new Vector(Math.Max(0, offset), scroller.Offset.Y);
    }
}

// The launcher's colours: warm ivory text on soft black, burnt-orange accents.
public static class Palette
{
    /// <summary>
    /// Raw palette colours, followed by role names (Accent, Text, Background) that point at them.
    /// </summary>
    public static readonly Rgba SoftBlack = Rgba.FromRgb(20, 19, 17);
    public static readonly Rgba SoftBlackRaised = Rgba.FromRgb(33, 31, 28);
    public static readonly Rgba BurntOrange = Rgba.FromRgb(204, 85, 0);
    public static readonly Rgba WarmIvory = Rgba.FromRgb(243, 236, 223);
    public static readonly Rgba WarmIvoryMuted = Rgba.FromRgb(168, 160, 146);
    public static readonly Rgba Accent = BurntOrange;
    public static readonly Rgba AccentDeep = Rgba.FromRgb(140, 58, 0);
    public static readonly Rgba Text = WarmIvory;
    public static readonly Rgba TextMuted = WarmIvoryMuted;
    public static readonly Rgba Background = SoftBlack;

    /// <summary>
    /// The with-expression returns a copy with only A replaced.
    /// </summary>
    public static Rgba WithAlpha(Rgba color, byte alpha) => color with { A = alpha };
}

public static class VisualPalette
{
    /// <summary>
    /// Alpha defaults to opaque; Brush(Palette.Accent, 128) gives the orange 204,85,0 at half
    /// alpha.
    /// </summary>
    public static SolidColorBrush Brush(Rgba color, byte alpha = 255)
    {
        var value = Palette.WithAlpha(color, alpha);
        return new(global::Avalonia.Media.Color.FromArgb(value.A, value.R, value.G, value.B));
    }

    public static global::Avalonia.Media.Color ColorOf(Rgba color, byte alpha = 255)
    {
        var value = Palette.WithAlpha(color, alpha);
        return global::Avalonia.Media.Color.FromArgb(value.A, value.R, value.G, value.B);
    }
}

public static class SystemParameters
{
    /// <summary>
    /// Readable everywhere but settable only inside this assembly; starts as true.
    /// </summary>
    public static bool ClientAreaAnimation { get; internal set; } = true;
}

// Drives a double property from a render-priority timer through an
// animation-priority binding, so stopping restores the underlying value.
public static class Motion
{
    /// <summary>
    /// Created on first use and shared by every animation; Step stops it once no run remains.
    /// </summary>
    private static DispatcherTimer? clock;

    public static void Animate(this AvaloniaObject target, StyledProperty<double> property, double? from, double to,
        TimeSpan duration, Easing? easing = null, Action? completed = null)
    {
        // With no from, this reads the current effective value, and that includes an earlier
        // track's animation-priority value. So a restarted animation continues from where the last
        // one had got to.
        var start = from ?? target.GetValue(property);
        // Starting again on the same target and property drops the earlier run without calling its
        // completion callback.
        runs.RemoveAll(candidate => candidate.Target == target && candidate.Property == property);
        var targetTracks = tracks.GetOrCreateValue(target);
        // A track and its binding are created once per pair and reused by later animations.
        if(!targetTracks.TryGetValue(property, out var track))
        {
            track = new() { Value = start };
            targetTracks[property] = track;
            track.Binding = target.Bind(property, track, BindingPriority.Animation);
        }
        // Jumps to the start at once, which matters when an explicit from differs from the current
        // value.
        track.Publish(start);
        runs.Add(new()
        {
            Target = target, Property = property, From = start, To = to, Duration = duration,
            Easing = easing, Completed = completed, Track = track, Started = Stopwatch.GetTimestamp()
        });
        clock ??= CreateClock();
        clock.Start();
        // The timer waits one interval before its first tick.  Publishing the
        // first change at zero elapsed time makes entrances begin immediately
        // instead of appearing after one unnecessary frame.
        Step();
    }

    public static void StopAnimation(this AvaloniaObject target, StyledProperty<double> property)
    {
        runs.RemoveAll(candidate => candidate.Target == target && candidate.Property == property);
        // Disposing the binding removes the animation-priority value, so the property falls back
        // to its local or styled value; with no track this does nothing.
        if(tracks.TryGetValue(target, out var targetTracks) && targetTracks.Remove(property, out var track)) track.Binding?.Dispose();
    }

    private static DispatcherTimer CreateClock()
    {
        // Ticks every 15 ms at render priority.
        return new(TimeSpan.FromMilliseconds(15), DispatcherPriority.Render, (_, _) => Step());
    }

    private static void Step()
    {
        var now = Stopwatch.GetTimestamp();
        // Loops over a snapshot because completion callbacks may start or stop animations and
        // change runs. The Contains check skips a run that an earlier callback in this same pass
        // removed.
        foreach(var run in runs.ToArray())
        {
            if(!runs.Contains(run)) continue;
            // Dividing one TimeSpan by another gives the fraction elapsed, clamped to 0..1, and a
            // zero or negative duration finishes on the first step. For example, 150 ms into a 300
            // ms run from 0 to 1 with no easing publishes 0.5.
            var progress = run.Duration <= TimeSpan.Zero ? 1 :
                Math.Clamp(Stopwatch.GetElapsedTime(run.Started, now) / run.Duration, 0, 1);
            var eased = run.Easing?.Ease(progress) ?? progress;
            run.Track.Publish(run.From + ((run.To - run.From) * eased));
            // The track keeps its last published value, so the property stays at the end value
            // after the run is removed.
            if(progress >= 1)
            {
                runs.Remove(run);
                run.Completed?.Invoke();
            }
        }
        // Leaves the timer idle until the next Animate call.
        if(runs.Count == 0) clock?.Stop();
    }

    // Weak on the target: a finished animation keeps its value, but not a control that is discarded.
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, Track>> tracks = new();
    /// <summary>
    /// Runs in progress, in start order.
    /// </summary>
    private static readonly List<Run> runs = new();

    // Keeps exactly one producer per animated pair.
    private sealed class Track : IObservable<double>, IDisposable
    {
        /// <summary>
        /// Holds a single observer; a new Subscribe replaces the old one.
        /// </summary>
        private IObserver<double>? observer;
        public double Value;
        public IDisposable? Binding;

        /// <summary>
        /// Replays the latest value at once and returns itself, so disposing the binding detaches
        /// the observer.
        /// </summary>
        public IDisposable Subscribe(IObserver<double> value)
        {
            observer = value;
            value.OnNext(Value);
            return this;
        }

        /// <summary>
        /// Value is kept so a later subscriber starts from the latest value.
        /// </summary>
        public void Publish(double value)
        {
            Value = value;
            observer?.OnNext(value);
        }

        public void Dispose()
        {
            observer = null;
        }
    }

    /// <summary>
    /// One animation in progress; Started is a Stopwatch timestamp compared against each tick's
    /// timestamp.
    /// </summary>
    private sealed class Run
    {
        public required AvaloniaObject Target;
        public required StyledProperty<double> Property;
        public required double From;
        public required double To;
        public required TimeSpan Duration;
        public Easing? Easing;
        public Action? Completed;
        public required Track Track;
        public long Started;
        public bool Done;
    }
}

// A WPF-style message box: the native one on Windows, an Avalonia dialog elsewhere.
public static class MessageBox
{
    /// <summary>
    /// Native Windows message box, only reached on the Windows branch below.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    public static async Task<MessageBoxResult> Show(
        Window? owner,
        string text,
        string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        if(OperatingSystem.IsWindows())
        {
            // The flag bits pick Yes/No buttons, a warning or information icon, and the second
            // button as default when No is the default result.
            var kind = (buttons == MessageBoxButton.YesNo ? 0x00000004u : 0) |
                (image == MessageBoxImage.Warning ? 0x00000030u : image == MessageBoxImage.Information ? 0x00000040u : 0) |
                (buttons == MessageBoxButton.YesNo && defaultResult == MessageBoxResult.No ? 0x00000100u : 0);
            // Uses no owner (0) when there is no window or handle.
            var handle = owner?.TryGetPlatformHandle()?.Handle ?? 0;
            return MessageBoxW(handle, text, caption, kind) switch
            {
                6 => MessageBoxResult.Yes,
                7 => MessageBoxResult.No,
                1 => MessageBoxResult.OK,
                _ => MessageBoxResult.None
            };
        }
        // This is what comes back if the dialog is closed without a button. For Yes/No that is
        // None unless No was the default; for OK it is OK.
        MessageBoxResult choice = buttons == MessageBoxButton.YesNo ?
            (defaultResult == MessageBoxResult.No ? MessageBoxResult.No : MessageBoxResult.None) : MessageBoxResult.OK;
        var dialog = new Window { Title = caption, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = VisualPalette.Brush(Palette.Background), Foreground = VisualPalette.Brush(Palette.Text), FontSize = 16, ShowInTaskbar = false };
        // Follows the GameDisplayFont resource as a lookup, so the font applies once the dialog
        // can resolve it.
        dialog.Bind(TemplatedControl.FontFamilyProperty, dialog.GetResourceObservable("GameDisplayFont"));
        var content = new StackPanel { Margin = new Thickness(24) };
        content.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 24 });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0) };
        Button? focus;
        Button Add(string label, MessageBoxResult result)
        {
            var button = new Button { Content = label, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0) };
            // Every button records its result and closes the dialog; the awaited close below then
            // returns it.
            button.Click += (_, _) => { choice = result; dialog.Close(); };
            row.Children.Add(button);
            return button;
        }
        if(buttons == MessageBoxButton.YesNo)
        {
            var yes = Add("Yes", MessageBoxResult.Yes);
            var no = Add("No", MessageBoxResult.No);
            focus = defaultResult == MessageBoxResult.No ? no : yes;
        }
        else focus = Add("OK", MessageBoxResult.OK);
        content.Children.Add(row);
        dialog.Content = content;
        // Focus is set on Opened because a control can't take focus before its window is shown.
        dialog.Opened += (_, _) => focus!.Focus();
        // With an owner the dialog is modal. Without one it is shown modelessly, and the Closed
        // event completes a task so the method still waits for the user.
        if(owner is not null) await dialog.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }
        return choice;
    }
}

internal static class FilePickers
{
    internal static List<FilePickerFileType> Types(string filter)
    {
        // Reads a WPF-style filter of name and pattern pairs. "Saves|*.sav;*.bak|All|*.*" gives
        // Saves with *.sav and *.bak, then All with *.*. An odd trailing name is dropped, and an
        // empty filter gives no types.
        var pairs = filter.Split('|');
        var types = new List<FilePickerFileType>();
        for(var index = 0; index + 1 < pairs.Length; index += 2)
            types.Add(new(pairs[index]) { Patterns = pairs[index + 1].Split(';') });
        return types;
    }

    internal static async Task<IStorageFolder?> Folder(Window owner, string? path)
    {
        // A missing or empty path returns null, so the picker opens at its default location.
        if(string.IsNullOrEmpty(path) || !Directory.Exists(path)) return null;
        // The path is made absolute because a file Uri needs an absolute path.
        return await owner.StorageProvider.TryGetFolderFromPathAsync(new Uri(Path.GetFullPath(path)));
    }
}

public sealed class OpenFileDialog
{
    public string Title { get; set; } = "Open";
    public string Filter { get; set; } = "";
    public bool Multiselect { get; set; }
    public bool CheckFileExists { get; set; }
    public string? InitialDirectory { get; set; }
    public string[] FileNames { get; private set; } = [];
    /// <summary>
    /// First chosen file, or an empty string when nothing was chosen.
    /// </summary>
    public string FileName => FileNames.FirstOrDefault() ?? "";

    public async Task<bool?> ShowDialog(Window owner)
    {
        var result = await owner.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = Title, AllowMultiple = Multiselect, FileTypeFilter = FilePickers.Types(Filter),
            SuggestedStartLocation = await FilePickers.Folder(owner, InitialDirectory)
        });
        // Files with no local path are dropped, and so are missing files when CheckFileExists is
        // set.
        FileNames = result.Select(file => file.TryGetLocalPath()).Where(path => path is not null &&
            (!CheckFileExists || File.Exists(path))).Cast<string>().ToArray();
        // Never returns null: cancelling, or having every pick filtered out, gives false.
        return FileNames.Length > 0;
    }
}
