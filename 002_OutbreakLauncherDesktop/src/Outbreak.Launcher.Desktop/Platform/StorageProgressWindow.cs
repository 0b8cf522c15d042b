/*
 * Shows a progress dialog while a storage operation runs, and returns a task that completes only
 * when the dialog closes. The task yields true on success, false after cancellation, or faults
 * with the operation's exception. The operation starts once the window has loaded and reports
 * through a Progress that updates the bar and the file line. Any attempt to close the window
 * before the operation finishes is turned into a cancellation request. The owner window is
 * disabled while the dialog is open and is re-enabled and activated on close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop;

internal static class StorageProgressWindow
{
    internal static Task<bool> Run(
        Window? owner, string title,
        Func<IProgress<StorageProgress>, CancellationToken, Task> operation)
    {
        // Continuations run asynchronously so that callers awaiting the result do not run inline
        // inside the Closed handler.
        TaskCompletionSource<bool> completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource cancel = new();
        Rc1TextBlock heading = new()
            { Text = "Copying and verifying your launcher data…", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Rc1TextBlock detail = new()
            { Margin = new Thickness(0, 12, 0, 0), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        ProgressBar bar = new()
        {
            Height = 10, Margin = new Thickness(0, 18, 0, 18), IsIndeterminate = true,
            Maximum = 100
        };
        Button button = new()
            { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(22, 7) };
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(heading);
        panel.Children.Add(detail);
        panel.Children.Add(bar);
        panel.Children.Add(button);
        Window dialog = new()
        {
            Title = title, Content = panel, Width = 520, SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = VisualPalette.Brush(Palette.Background),
            Foreground = VisualPalette.Brush(Palette.Text)
        };
        dialog.Bind(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
            dialog.GetResourceObservable("GameDisplayFont"));
        // These three locals are shared by the handlers below; Closed turns them into the task's
        // outcome.
        bool finished = false, cancelled = false;
        Exception? failure = null;

        // Signals the token and disables the button; the operation stops only if it observes the
        // token. This can be reached twice, from the button and from a close attempt.
        void Cancel()
        {
            cancel.Cancel();
            button.IsEnabled = false;
            heading.Text = "Cancelling… Your original files are safe.";
        }

        button.Click += (_, _) => Cancel();
        dialog.Closing += (_, e) =>
        {
            // Keeps the window open until the operation is done; the finally block below sets
            // finished before it closes the window, so that close goes through.
            if (!finished)
            {
                e.Cancel = true;
                Cancel();
            }
        };
        // The Progress is created in this call, so its callback is posted to the synchronization
        // context current here rather than running on the worker thread.
        Progress<StorageProgress> progress = new(p =>
        {
            // A Total of zero means the size is unknown, so the bar animates instead. For example,
            // 50 of 200 copied gives 25, and Math.Min caps the value at 100 if Copied overruns
            // Total.
            bar.IsIndeterminate = p.Total == 0;
            if (p.Total > 0)
                bar.Value = Math.Min(100d, 100d * p.Copied / p.Total);
            detail.Text = p.File;
        });
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                // Task.Run keeps any synchronous start of the operation off the UI thread.
                await Task.Run(() => operation(progress, cancel.Token));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not an error; it produces a false result.
                cancelled = true;
            }
            catch (Exception ex)
            {
                // Any other exception is kept and rethrown to the caller through the returned
                // task.
                failure = ex;
            }
            finally
            {
                finished = true;
                dialog.Close();
            }
        };
        dialog.Closed += (_, _) =>
        {
            if (owner is not null)
            {
                owner.IsEnabled = true;
                owner.Activate();
            }
            // The token source is disposed only after the window has closed, by which point the
            // operation has finished.
            cancel.Dispose();
            if (failure is not null)
                completion.TrySetException(failure);
            else
                completion.TrySetResult(!cancelled);
        };
        // The owner is disabled before the dialog shows so that it cannot take input while the
        // operation runs.
        if (owner is not null)
            owner.IsEnabled = false;
        if (owner is null)
            dialog.Show();
        else
            dialog.Show(owner);
        return completion.Task;
    }
}
