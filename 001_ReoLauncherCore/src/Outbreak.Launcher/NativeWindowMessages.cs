/*
 * Installs a comctl32 window subclass on a native window handle and routes its messages to one
 * managed hook. Messages the hook leaves unhandled go to the default subclass procedure.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

sealed class NativeWindowMessages
{
    [DllImport("comctl32")]
    static extern bool SetWindowSubclass(nint window, Subclass callback, nuint id, nuint data);
    [DllImport("comctl32")]
    static extern bool RemoveWindowSubclass(nint window, Subclass callback, nuint id);
    [DllImport("comctl32")]
    static extern nint DefSubclassProc(nint window, uint message, nint wp, nint lp);
    readonly nint window;
    /// <summary>
    /// Kept in a field so the delegate stays referenced while native code holds its pointer, and so
    /// removal passes the same callback that was installed.
    /// </summary>
    readonly Subclass callback;
    Hook? hook;

    NativeWindowMessages(nint window)
    {
        this.window = window;
        callback = Dispatch;
    }

    internal static NativeWindowMessages FromHwnd(nint window) => new(window);
    internal void AddHook(Hook value)
    {
        // The hook is set before subclassing so the first dispatched message already sees it; a
        // later call replaces it.
        hook = value;
        // This ID, together with the callback, identifies the subclass and must match in AddHook
        // and RemoveHook.
        const nuint subclass = 0x52454F;
        if (!SetWindowSubclass(window, callback, subclass, 0)) throw new Win32Exception();
    }

    internal void RemoveHook(Hook value)
    {
        const nuint subclass = 0x52454F;
        RemoveWindowSubclass(window, callback, subclass);
        hook = null;
    }

    nint Dispatch(nint window, uint message, nint wp, nint lp, nuint id, nuint data)
    {
        bool handled = false;
        // Without a hook, handled stays false and the message goes to DefSubclassProc.
        nint result = hook?.Invoke(window, (int)message, wp, lp, ref handled) ?? 0;
        return handled ? result : DefSubclassProc(window, message, wp, lp);
    }

    internal delegate nint Hook(nint window, int message, nint wp, nint lp, ref bool handled);
    delegate nint Subclass(nint window, uint message, nint wp, nint lp, nuint id, nuint data);
}
