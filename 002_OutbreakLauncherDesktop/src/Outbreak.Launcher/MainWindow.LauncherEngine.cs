using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Launcher.Core;

namespace Outbreak.Launcher;

/// <summary>
/// Оболочка UI. ВСЯ работа (скачивание, ffdiff, таймауты, laneUpdate полос прогресса)
/// живёт в LauncherEngine — тут только визуал и проброс намерений.
/// </summary>
public partial class MainWindow : Window, ILauncherUi
{
    public MainWindow()
    {
        InitializeComponent();
        // onboot=run: сразу проверить, не дожидаясь клика (Engine в конструкторе ещё null — RunCheckAsync сам рефрешит)
        Opened += async (_, _) =>
        {
            // Awaited, so the 5-second wait below starts only after the first check finishes.
            await RunCheckAsync();
            // тихая проверка обновлений лончера (только notify: не ломает заготовленный апдейт
            // и не дёргается во время переустановки пака)
            await Task.Delay(5000);
            // Flags are read after the wait because they can change during it; the task is
            // discarded, so the handler does not await it.
            if (!_busy && _pendingLauncherUpdate is null) _ = RunSelfUpdateAsync(autoApply: false);
        };
    }
}
