/*
 * Prepares and ends the game process. Configure fills the start environment: the fullscreen flag
 * on every OS, and on non-Windows systems a live-settings file path that PublishLive writes. On
 * macOS it also checks for an awake display through CoreGraphics, locates the MoltenVK driver,
 * converts key bindings with MacKey and encodes the controller profile as comma-separated lists
 * ordered by the Ps2 names. Stop asks the process to exit and kills its whole tree if it is still
 * running after ten seconds.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Outbreak.Launcher;

internal static class PlatformRuntime
{
    /// <summary>
    /// These CoreGraphics imports are reached only on macOS, because DisplayAvailable returns
    /// before calling them elsewhere.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern int CGGetOnlineDisplayList(uint capacity, [Out] uint[] displays, out uint count);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern uint CGDisplayIsAsleep(uint display);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    /// <summary>
    /// This order fixes the position of each value in REO_MACOS_KEYS and the index numbers written
    /// to REO_MACOS_PAD_MAPPING, where 16, one past the last index, marks an unmatched button.
    /// </summary>
    private static readonly string[] Ps2 = ["Select", "L3", "R3", "Start", "Up", "Right", "Down", "Left", "L2", "R2", "L1", "R1", "Triangle", "Circle", "Cross", "Square"];

    // macOS hardware key codes. The launcher receives Windows virtual-key codes
    // from the common UI; the Mac runtime requires the matching physical key.
    private static readonly Dictionary<int, int> MacKeys = new()
    {
        [0] = 0x100, [65] = 0, [83] = 1, [68] = 2, [70] = 3, [72] = 4, [71] = 5,
        [90] = 6, [88] = 7, [67] = 8, [86] = 9, [66] = 11, [81] = 12, [87] = 13,
        [69] = 14, [82] = 15, [89] = 16, [84] = 17, [49] = 18, [50] = 19,
        [51] = 20, [52] = 21, [54] = 22, [53] = 23, [57] = 25, [55] = 26,
        [56] = 28, [48] = 29, [79] = 31, [85] = 32, [73] = 34, [80] = 35,
        [13] = 36, [76] = 37, [74] = 38, [75] = 40, [78] = 45, [77] = 46,
        [9] = 48, [32] = 49, [8] = 51, [27] = 53, [37] = 123, [39] = 124,
        [40] = 125, [38] = 126, [112] = 122, [113] = 120, [114] = 99,
        [115] = 118, [116] = 96, [117] = 97, [118] = 98, [119] = 100,
        [120] = 101, [121] = 109, [122] = 103, [123] = 111, [186] = 41,
        [187] = 24, [188] = 43, [189] = 27, [190] = 47, [191] = 44,
        [192] = 50, [219] = 33, [220] = 42, [221] = 30, [222] = 39
    };

    /// <summary>
    /// An unmapped key raises an IOException naming the key, which stops Configure before launch.
    /// </summary>
    internal static int MacKey(int virtualKey)
    {
        if (!MacKeys.TryGetValue(virtualKey, out var code))
            throw new IOException($"Key {virtualKey} has no macOS hardware mapping. Choose another key in Controls.");
        return code;
    }

    internal static bool DisplayAvailable()
    {
        if (!OperatingSystem.IsMacOS())
            return true;
        // The first call passes capacity 0 and no buffer only to learn the count; an error code or
        // zero displays means no display.
        if (CGGetOnlineDisplayList(0, null, out var count) != 0 || count == 0)
            return false;
        var displays = new uint[count];
        // The second call fills the array and may lower count, so Take trims to what was actually
        // returned.
        if (CGGetOnlineDisplayList(count, displays, out count) != 0)
            return false;
        // True when at least one online display reports that it is not asleep.
        return displays.Take((int)count).Any(display => CGDisplayIsAsleep(display) == 0);
    }

    internal static void Configure(ProcessStartInfo start, string root, Settings settings, Controller controller, string logs)
    {
        start.Environment["REO_FULLSCREEN"] = settings.Fullscreen ? "1" : "0";
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        // This is the same path PublishLive writes two lines below, so the file exists before the
        // process starts.
        start.Environment["REO_MACOS_LIVE_SETTINGS"] = Path.Combine(logs, "live-settings.txt");
        start.Environment["REO_DEBUG_PANEL"] = "0";
        // Runs before the macOS-only checks, so Linux also gets the live settings file.
        PublishLive(logs, settings);
        if (!OperatingSystem.IsMacOS())
            return;
        if (!DisplayAvailable())
            throw new IOException("No awake display is available. Wake the display and launch the game again.");
        // The build record's driver entry wins; otherwise the first existing copy among the
        // bundled, /opt/homebrew and /usr/local locations is used, and an IOException is raised
        // when none exists.
        var driver = PlatformPaths.NativeRecord(root)?.GetValueOrDefault("driver") ?? new[]
        {
            Path.Combine(AppContext.BaseDirectory, "native", "libMoltenVK.dylib"),
            "/opt/homebrew/lib/libMoltenVK.dylib",
            "/usr/local/lib/libMoltenVK.dylib"
        }.FirstOrDefault(File.Exists) ?? throw new IOException("The bundled MoltenVK driver is missing.");
        start.Environment["GRANITE_VULKAN_LIBRARY"] = driver;
        start.Environment["REO_PARALLEL_GS_DESCRIPTOR_BUFFER"] = "0";
        // One key code per Ps2 name, in Ps2 order; any binding without a Mac mapping aborts here
        // through MacKey.
        start.Environment["REO_MACOS_KEYS"] = string.Join(',',
            Ps2.Select(name => MacKey(settings.Keyboard[name])));
        start.Environment["REO_MACOS_CAMERA_KEYS"] = string.Join(',',
            InputMapping.Camera.Select(a => MacKey(settings.Keyboard[a.Id])));
        // Only a "playstation" device uses the PlayStation profile; Xbox and keyboard devices both
        // take the Xbox profile.
        var profile = controller.SelectedDevice.Kind == "playstation" ? settings.PlayStation : settings.Xbox;
        start.Environment["REO_MACOS_DEADZONE"] = profile.DeadZone.ToString();
        start.Environment["REO_MACOS_SWAP_STICKS"] = profile.SwapSticks ? "1" : "0";
        start.Environment["REO_MACOS_INVERT_RIGHT_Y"] = profile.InvertRightY ? "1" : "0";
        start.Environment["REO_MACOS_RUMBLE"] = settings.RumbleEnabled ? "1" : "0";
        // An id such as "xbox:abc" yields "abc"; any other non-keyboard device yields "auto".
        start.Environment["REO_MACOS_INPUT_DEVICE"] = controller.SelectedDevice.Kind == "keyboard" ? "keyboard" :
            controller.SelectedDevice.Id.StartsWith("xbox:") ? controller.SelectedDevice.Id[5..] : "auto";
        start.Environment["REO_MACOS_PAD_MAPPING"] = string.Join(',', Ps2.Select(name =>
        {
            // The bound code, or the default one, is looked up as an action and replaced by that
            // action's position in Ps2. For example, a button bound to Circle's code gives 13. An
            // action id that is not a Ps2 name gives 16.
            var code = profile.Buttons.GetValueOrDefault(name, InputMapping.PadDefaults()[name]);
            var action = InputMapping.Actions.FirstOrDefault(a => a.Code == code).Id;
            var position = Array.IndexOf(Ps2, action);
            return position >= 0 ? position : 16;
        }));
    }

    internal static void PublishLive(string logs, Settings settings)
    {
        var target = Path.Combine(logs, "live-settings.txt");
        // Writing to a uniquely named sibling and then moving it over the target with overwrite
        // replaces the file by rename instead of rewriting it in place.
        var temporary = target + "." + Guid.NewGuid().ToString("N");
        try
        {
            // The file holds two lines: the audio launch value, then 1 or 0 for subtitles.
            File.WriteAllText(temporary, AudioLevels.From(settings).LaunchValue + "\n" + (settings.ShowSubtitles ? "1" : "0") + "\n");
            File.Move(temporary, target, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this cleans up only when the
            // write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static async Task Stop(Process process)
    {
        if (process.HasExited)
            return;
        // Windows gets a close-window request; other systems get signal 15, and a failing kill
        // call throws with the errno value.
        if (OperatingSystem.IsWindows())
            process.CloseMainWindow();
        else if (kill(process.Id, 15) != 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await process.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            // After the ten-second wait times out, Kill(true) ends the process together with its
            // child processes.
            if (!process.HasExited)
                process.Kill(true);
        }
    }
}
