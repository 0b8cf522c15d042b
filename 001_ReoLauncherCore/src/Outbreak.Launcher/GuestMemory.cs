/*
 * Finds a guest RAM block inside another process and reads fixed guest addresses from it to report
 * controller health. Open takes the first loadable segment of a 32-bit ELF file and keeps its
 * first 64 bytes. It then walks the target's committed, accessible regions of at least 32 MiB,
 * testing a few candidate base offsets for those bytes at the segment's virtual address. Exactly
 * one match is required, and every later read adds a guest address to that base, bounded by the 32
 * MiB RamSize. The instance owns the process handle and Dispose closes it; Open closes it itself
 * when it fails.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Outbreak.Launcher;

internal sealed class GuestMemory : IDisposable
{
    /// <summary>
    /// Matches the 64-bit MEMORY_BASIC_INFORMATION layout that VirtualQueryEx fills, so field order
    /// and sizes must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryInfo
    {
        public long BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nuint RegionSize;
        public uint State, Protect, Type;
    }

    const uint RamSize = 32u << 20, Root = 0x006D8DB0;
    readonly nint handle;
    readonly long baseAddress;

    private GuestMemory(nint handle, long baseAddress)
    {
        this.handle = handle; this.baseAddress = baseAddress;
    }

    [DllImport("kernel32", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32")]
    private static extern nint VirtualQueryEx(nint process, nint address, out MemoryInfo info, int length);
    [DllImport("kernel32")]
    private static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer, int size, out nint read);

    public static GuestMemory Open(Process process, string elfPath)
    {
        // Requests only query-limited-information and VM-read rights.
        var handle = OpenProcess(0x1010, false, process.Id);
        if (handle == 0) throw new IOException("Cannot read the game's lobby state.");
        try
        {
            var image = File.ReadAllBytes(elfPath);
            // Offsets 28 and 44 are e_phoff and e_phnum of a 32-bit little-endian ELF header. Each
            // program header is 32 bytes, read here at p_type, p_offset, p_vaddr and p_filesz.
            var phoff = BitConverter.ToUInt32(image, 28);
            var count = BitConverter.ToUInt16(image, 44);
            (uint Vaddr, byte[] Bytes)? segment = null;
            for (var index = 0; index < count && segment is null; index++)
            {
                var offset = checked((int)phoff + index * 32);
                var type = BitConverter.ToUInt32(image, offset);
                var fileOffset = BitConverter.ToUInt32(image, offset + 4);
                var vaddr = BitConverter.ToUInt32(image, offset + 8);
                var size = BitConverter.ToUInt32(image, offset + 16);
                // Type 1 marks a loadable segment, and the first one with at least 64 file bytes
                // supplies the signature.
                if (type == 1 && size >= 64) segment = (vaddr, image.AsSpan(checked((int)fileOffset), 64).ToArray());
            }
            if (segment is null) throw new IOException("The game executable has no loaded segment.");

            var bases = new HashSet<long>();
            long address = 0;
            var region = new MemoryInfo();
            var sample = new byte[64];
            while (address < 0x7FFFFFFFFFFF && VirtualQueryEx(handle, (nint)address,
                out region, Marshal.SizeOf<MemoryInfo>()) != 0)
            {
                var start = region.BaseAddress;
                var size = (long)region.RegionSize;
                // State 0x1000 is committed memory. Regions marked no-access or guard (0x101) are
                // skipped, as are regions smaller than 32 MiB.
                if (region.State == 0x1000 && size >= 32 << 20 && (region.Protect & 0x101) == 0)
                {
                    // The guest RAM may start slightly into a host region, so each listed offset
                    // is tried as a candidate base.
                    foreach (var offset in new long[] {0, 0x10, 0x20, 0x30, 0x40, 0x50,
                        0x60, 0x70, 0x80, 0x1000})
                    {
                        if (ReadHost(handle, start + offset + segment.Value.Vaddr, sample) &&
                            sample.AsSpan().SequenceEqual(segment.Value.Bytes))
                            bases.Add(start + offset);
                    }
                }
                var next = start + size;
                // This stops the walk if a region would not move the address forward, which
                // prevents an endless loop.
                if (next <= address) break;
                address = next;
            }
            // No match fails, and so do several matches, which would be ambiguous.
            if (bases.Count != 1) throw new IOException("The game's memory is not ready.");
            return new GuestMemory(handle, bases.Single());
        }
        catch
        {
            // No instance exists yet to own the handle, so it is closed before rethrowing.
            CloseHandle(handle);
            throw;
        }
    }

    private static bool ReadHost(nint handle, long address, byte[] buffer)
    {
        return ReadProcessMemory(handle, (nint)address, buffer, buffer.Length,
            out var read) && read == buffer.Length;
    }

    private byte[] Bytes(uint address, int size)
    {
        // Widening to ulong keeps address + size from wrapping. For example, address 0x01FFFFFE
        // with size 4 ends at 0x02000002, past the 0x02000000 limit, and throws.
        if (size < 0 || (ulong)address + (ulong)size > RamSize)
            throw new InvalidDataException("Read outside game memory.");
        var result = new byte[size];
        if (!ReadHost(handle, baseAddress + address, result))
            throw new IOException("The game's memory is no longer readable.");
        return result;
    }
    private uint Word(uint address) => BitConverter.ToUInt32(Bytes(address, 4));
    private byte Byte(uint address) => Bytes(address, 1)[0];

    internal ControllerHealth.Sample ReadHealth()
    {
        var section = Byte(0x004BADD0);
        var player = Byte(0x004BADED);
        // Any section other than 2, or a player index of 4 or more, yields a sample with no slot
        // data.
        if (section != 2 || player >= 4) return new(section, player, false, 0, 0);
        // Slots are 0x10E0 bytes apart, so player 1 reads from 0x004A6D10. Copying 0x548 bytes
        // covers the two 16-bit values ending at 0x538 + 14 + 2.
        var slot = Bytes((uint)(0x004A5C30 + player * 0x10E0), 0x548);
        // Check the lobby seen by the slot before trusting it.
        if (Byte(0x004BADD0) != section || Byte(0x004BADED) != player)
            return new(0, 0, false, 0, 0);
        // A nonzero first slot byte becomes the flag, and the values come from slot offsets 0x544
        // and 0x546.
        return new(
            section,
            player,
            slot[0] != 0,
            BitConverter.ToInt16(slot, 0x538 + 6 * 2),
            BitConverter.ToInt16(slot, 0x538 + 7 * 2));
    }

    /// <summary>
    /// Releases the process handle that Open acquired.
    /// </summary>
    public void Dispose() => CloseHandle(handle);
}
