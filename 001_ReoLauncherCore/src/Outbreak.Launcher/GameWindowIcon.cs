/*
 * Puts the launcher's icon on the game window and keeps the icon handles alive until the game
 * exits. Apply loads 32-pixel and 16-pixel icons from the Assets folder. It retries each one every
 * 100 ms, for at most 80 attempts while the process runs, then waits for exit and destroys the
 * handles.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

internal static class GameWindowIcon
{
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint instance, string name, uint type, int width, int height, uint flags);
    [DllImport("user32")]
    private static extern nint SendMessageTimeoutW(nint window, uint message, nuint wParam, nint lParam,
        uint flags, uint timeout, out nuint result);
    [DllImport("user32")]
    private static extern bool DestroyIcon(nint icon);

    public static async Task Apply(Process process, nint window)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Assets", "app-icon.ico");
        if (!File.Exists(file)) return;
        var large = LoadImageW(0, file, 1, 32, 32, 0x10);
        var small = LoadImageW(0, file, 1, 16, 16, 0x10);
        try
        {
            // An icon that failed to load counts as already set, so the loop only retries the ones
            // it holds.
            bool largeSet = large == 0, smallSet = small == 0;
            for (var attempt = 0; attempt < 80 && !process.HasExited; attempt++)
            {
                // WM_SETICON with wParam 1 sets the large icon and 0 the small one. The
                // abort-if-hung flag and 100 ms timeout keep a stalled window from blocking the
                // loop.
                if (!largeSet) largeSet = SendMessageTimeoutW(window, 0x80, 1, large, 2, 100, out _) != 0;
                if (!smallSet) smallSet = SendMessageTimeoutW(window, 0x80, 0, small, 2, 100, out _) != 0;
                if (largeSet && smallSet) break;
                await Task.Delay(100);
            }
            // Waiting here keeps the icon handles valid for as long as the window may use them.
            await process.WaitForExitAsync();
        }
        catch (InvalidOperationException) { }
        finally
        {
            if (large != 0) DestroyIcon(large);
            if (small != 0) DestroyIcon(small);
        }
    }
}
