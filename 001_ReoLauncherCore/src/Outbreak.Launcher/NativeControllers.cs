/*
 * Loads a native platform library during type initialization and exposes controller reading,
 * rumble and an optional activation-yield call through delegates bound to its exports. It also
 * keeps an in-memory table of key states. Candidate paths are tried in order and the first one
 * that loads is used. If none loads, the delegates stay null: Read returns null, Rumble does
 * nothing and YieldActivation returns false.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

static class NativeControllers
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ReadState(int index, out State state);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SetRumble(int index, ushort left, ushort right);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Yield(int pid);
    /// <summary>
    /// Sequential layout keeps the field order and packing expected by the native controller-read
    /// export.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct State { public ushort Buttons; public byte LT, RT; public short LX, LY, RX, RY; }

    static readonly ReadState? read; static readonly SetRumble? rumble;
    static readonly Yield? yieldActivation;
    /// <summary>
    /// The concurrent dictionary lets key state be set and read from different threads; a key that
    /// was never set reads as up.
    /// </summary>
    static readonly ConcurrentDictionary<int, bool> keys = new();
    static NativeControllers()
    {
        string name = OperatingSystem.IsMacOS() ? "libReo.Platform.dylib" : "libReo.Platform.so";
        string[] candidates = { Path.Combine(AppContext.BaseDirectory, name),
            Path.Combine(PlatformPaths.FindRoot(AppContext.BaseDirectory), "build-macos", "launcher-tools", name) };
        foreach (string candidate in candidates)
        if (NativeLibrary.TryLoad(candidate, out IntPtr library))
        {
            // GetExport throws when an export is absent, so a library without these two exports
            // fails type initialization.
            read = Marshal.GetDelegateForFunctionPointer<ReadState>(NativeLibrary.GetExport(library, "reo_controller_read"));
            rumble = Marshal.GetDelegateForFunctionPointer<SetRumble>(NativeLibrary.GetExport(library, "reo_controller_rumble"));
            // This export is optional; without it, activation yielding stays unavailable.
            if (NativeLibrary.TryGetExport(library, "reo_yield_activation", out IntPtr activation))
                yieldActivation = Marshal.GetDelegateForFunctionPointer<Yield>(activation);
            break;
        }
    }
    public static Pad? Read(uint index)
    {
        // A zero return from the native read means no state is available for that index.
        if (read == null || read((int)index, out var s) == 0) return null;
        return new(s.Buttons, s.LT, s.RT, s.LX, s.LY, s.RX, s.RY);
    }
    public static void Rumble(uint index, ushort left, ushort right) => rumble?.Invoke((int)index, left, right);
    /// <summary>
    /// With no export, the null-conditional call yields null, which is not 0, so the second check
    /// is what returns false.
    /// </summary>
    public static bool YieldActivation(int pid) => yieldActivation?.Invoke(pid) != 0 && yieldActivation != null;
    public static void SetKey(int key, bool down) => keys[key] = down;
    public static bool KeyDown(int key) => keys.TryGetValue(key, out bool down) && down;
    public static void ClearKeys() => keys.Clear();
}
