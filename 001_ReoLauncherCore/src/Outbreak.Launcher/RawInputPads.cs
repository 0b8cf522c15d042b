/*
 * Lists Windows raw input devices and keeps every handle. It picks out DualSense and DualShock 4
 * HID pads by vendor, product, usage page and usage. Enumerate uses the two-call pattern (ask for
 * the count, then fill a buffer) and retries when the device list grows in between. For each HID
 * entry, Read queries the device info and then the device name.
 */
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

internal static class RawInputPads
{
    /// <summary>
    /// Mirrors a raw input device list entry, which holds a handle and a device type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct DeviceList { public nint Handle; public uint Type; }
    internal sealed record Snapshot(HashSet<nint> Handles, List<Device> Pads);
    internal sealed record Device(nint Handle, string Path, string Transport, PadModel Model);
    [DllImport("user32", SetLastError=true)] private static extern uint GetRawInputDeviceList(nint list,ref uint count,uint size);
    [DllImport("user32", CharSet=CharSet.Unicode, SetLastError=true)] private static extern uint GetRawInputDeviceInfo(nint device,uint command,nint data,ref uint size);

    /// <summary>
    /// Requires the given vendor on usage page 1 with usage 4 or 5. For example, product 0x09cc
    /// maps to DualShock4, and any unlisted product gives null.
    /// </summary>
    internal static PadModel? Model(uint vendor, uint product, ushort page, ushort usage) =>
        vendor != 0x054c || page != 1 || usage is not (4 or 5) ? null : product switch { 0x0ce6 or 0x0df2 => PadModel.DualSense, 0x05c4 or 0x09cc => PadModel.DualShock4, _ => null };
    /// <summary>
    /// A substring match on the device path. Anything not recognised as Bluetooth is "Unknown", so
    /// USB is not reported separately.
    /// </summary>
    internal static string Transport(string path) => path.Contains("BTH", StringComparison.OrdinalIgnoreCase) || path.Contains("{00001124-", StringComparison.OrdinalIgnoreCase) || path.Contains("VID&", StringComparison.OrdinalIgnoreCase) ? "Bluetooth" : "Unknown";

    internal static Device? Read(nint handle)
    {
        if (handle == 0) return null;
        const uint RawInputDeviceInfo = 0x2000000b, DeviceName = 0x20000007;
        nint info = Marshal.AllocHGlobal(32);
        try
        {
            // The first int is the structure size the API expects. The HID fields read next sit at
            // offsets 8, 12, 20 and 22.
            Marshal.WriteInt32(info, 32); uint size = 32;
            if (GetRawInputDeviceInfo(handle, RawInputDeviceInfo, info, ref size) == uint.MaxValue || size < 24 || Marshal.ReadInt32(info, 4) != 2) return null; // RIM_TYPEHID
            PadModel? model = Model((uint)Marshal.ReadInt32(info, 8), (uint)Marshal.ReadInt32(info, 12), (ushort)Marshal.ReadInt16(info, 20), (ushort)Marshal.ReadInt16(info, 22));
            if (model is not { } detected) return null;
            uint reported = 0;
            // A call with a null buffer returns the name length in characters. Zero or more than
            // 8192 characters is rejected.
            if (GetRawInputDeviceInfo(handle, DeviceName, 0, ref reported) == uint.MaxValue || reported is 0 or > 8192) return null;
            // Allocates one extra UTF-16 character and zeroes it, so the string stays terminated
            // even if the API does not write a terminator.
            nint name = Marshal.AllocHGlobal(checked((int)(reported+1)*2));
            try
            {
                Marshal.WriteInt16(name, checked((int)reported*2), 0);
                if (GetRawInputDeviceInfo(handle,DeviceName,name,ref reported)==uint.MaxValue) return null;
                string path = Marshal.PtrToStringUni(name) ?? ""; return path.Length == 0 ? null : new(handle, path, Transport(path), detected);
            }
            finally { Marshal.FreeHGlobal(name); }
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    internal static Snapshot? Enumerate()
    {
        if (!OperatingSystem.IsWindows()) return null; // raw input is a Windows API
        uint size = (uint)Marshal.SizeOf<DeviceList>();
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // The null-buffer call only reports the count, and lists longer than 4096 entries are
            // refused.
            uint count=0; if (GetRawInputDeviceList(0,ref count,size)==uint.MaxValue || count>4096) return null;
            if (count == 0) return new([], []);
            uint capacity = count;
            nint buffer=Marshal.AllocHGlobal(checked((int)(capacity*size)));
            try
            {
                uint written=GetRawInputDeviceList(buffer,ref count,size);
                if (written==uint.MaxValue)
                {
                    if (Marshal.GetLastWin32Error()==122) continue; // buffer grew between count and read
                    return null;
                }
                // Rejects a written count that would run past the allocated buffer.
                if (written>capacity) return null;
                var handles=new HashSet<nint>(); var pads=new List<Device>();
                for (int i=0;i<written;i++)
                {
                    // Handles of every device type go into the set, but only HID entries (type 2)
                    // are checked for being pads.
                    var item=Marshal.PtrToStructure<DeviceList>(buffer+checked(i*(int)size)); handles.Add(item.Handle);
                    if (item.Type==2) if (Read(item.Handle) is { } pad) pads.Add(pad);
                }
                return new(handles,pads);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // Reached only when the list kept growing across all three attempts.
        return null;
    }
}
