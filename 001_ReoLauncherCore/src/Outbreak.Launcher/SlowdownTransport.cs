/*
 * Maps a shared memory area: a 4096-byte header followed by eight rings of 1024 fixed 64-byte
 * records. Given a session, it creates, zeroes and stamps the area; otherwise it opens an existing
 * one by name. Handshake checks the header fields against the expected plan. Drain then reads each
 * ring from its read index up to its write index, validates and copies the records, advances the
 * read index, and returns all records sorted by time and then sequence. Dispose releases the
 * acquired pointer before disposing the view and map.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Outbreak.Launcher;

/// <summary>One SPSC ring owner plus the single collector that aggregates all rings.</summary>
internal sealed class SlowdownTransport : IDisposable
{
    internal const int Header = 4096;
    internal const int Rings = 8;
    internal const int Capacity = 1024;
    /// <summary>
    /// Each ring is a 64-byte ring header plus Capacity slots: 64 + 1024 * 64 = 65600 bytes, so
    /// Size = 4096 + 8 * 65600 = 528896 bytes.
    /// </summary>
    internal const int Stride = 64 + Capacity * 64;
    internal const int Size = Header + Rings * Stride;
    private readonly MemoryMappedFile map;
    private readonly MemoryMappedViewAccessor view;
    private unsafe byte* pointer;

    internal unsafe SlowdownTransport(string name, string? session = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Live recording currently requires Windows.");
        }
        // With no session an existing mapping is opened; with one, CreateNew throws if the name is
        // already in use.
        map = session is null
            ? MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite)
            : MemoryMappedFile.CreateNew(name, Size, MemoryMappedFileAccess.ReadWrite);
        try
        {
            view = map.CreateViewAccessor(0, Size, MemoryMappedFileAccess.ReadWrite);
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            if (session is not null)
            {
                // The schema value 1 goes at offset 0 and the ASCII session at offset 32; a
                // session over 32 bytes makes CopyTo throw, and the catch disposes the map.
                new Span<byte>(pointer, Size).Clear();
                Unsafe.WriteUnaligned(pointer, 1u);
                Encoding.ASCII.GetBytes(session).CopyTo(new Span<byte>(pointer + 32, 32));
            }
        }
        catch
        {
            map.Dispose();
            throw;
        }
    }

    private unsafe ref long Long(int offset) => ref Unsafe.AsRef<long>(pointer + offset);
    /// <summary>Reads an unsigned 32-bit field at a fixed offset.</summary>
    /// <param name="offset">Byte offset within the mapped area.</param>
    internal unsafe uint Read32(int offset)
    {
        return (uint)Volatile.Read(in Unsafe.AsRef<int>(pointer + offset));
    }

    internal long Read64(int offset) => Volatile.Read(ref Long(offset));

    internal unsafe string Text(int offset, int length)
    {
        // Trailing NUL padding is stripped so a field shorter than its slot compares equal to the
        // plain string.
        return Encoding.UTF8.GetString(new ReadOnlySpan<byte>(pointer + offset, length)).TrimEnd('\0');
    }

    /// <summary>Reads and checks the recorder handshake; returns null while none is published.</summary>
    /// <param name="plan">The expected session and process identity.</param>
    internal SlowdownHandshake? Handshake(SlowdownPlan plan)
    {
        // Offset 4 serves as the published flag; any nonzero value counts.
        if (Read32(4) == 0u)
        {
            return null;
        }
        // Schema at 0, session at 32, pid at 8, creation time at 16, image at 160 and frequency at
        // 24 must all match, and the build text at 64 must not be blank; a mismatch throws instead
        // of returning null.
        if (Read32(0) != 1u || Text(32, 32) != plan.Session || Read32(8) != plan.Pid || Read64(16) != plan.Creation
            || !SlowdownIdentity.SameImage(Text(160, 1024), plan.Image) || Read64(24) != Stopwatch.Frequency
            || string.IsNullOrWhiteSpace(Text(64, 96)))
        {
            throw new IOException("Native recorder handshake differs from the launched process or schema.");
        }
        return new SlowdownHandshake(1, plan.Session, plan.Pid, plan.Creation, plan.Image, plan.Sha256,
            Text(64, 96), Read64(24), Read32(12));
    }

    /// <summary>Copies and consumes new records. Only the collector calls this method.</summary>
    /// <param name="dropped">Total number of records the producers dropped.</param>
    internal unsafe List<SlowdownSample> Drain(out ulong dropped)
    {
        var result = new List<SlowdownSample>();
        dropped = 0;
        for (var index = 0; index < Rings; index++)
        {
            // Within a ring header, thread id is at 0, write index at 8, read index at 16 and drop
            // count at 24; both indices count records without wrapping.
            var offset = Header + index * Stride;
            var read = Read64(offset + 16);
            var write = Read64(offset + 8);
            dropped += (ulong)Read64(offset + 24);
            // For example, read 10 and write 1030 passes with 1020 pending, while write 1100
            // exceeds Capacity and throws.
            if (read < 0 || write < read || write - read > Capacity)
            {
                throw new IOException("Invalid native ring indices.");
            }
            while (read < write)
            {
                // The slot is the index modulo Capacity, so read 1030 maps to slot 6, which is 64
                // + 6 * 64 = 448 bytes past the ring start.
                var record = Unsafe.ReadUnaligned<SlowdownRecord>(pointer + offset + 64 + (int)(read % Capacity) * 64);
                // Time may be at most one second (Frequency ticks) ahead of now.
                if ((long)record.Sequence != read || record.Kind is < 1 or > 4 ||
                    record.Time > (ulong)(Stopwatch.GetTimestamp() + Stopwatch.Frequency))
                {
                    throw new IOException("Invalid committed native record.");
                }
                result.Add(new SlowdownSample(record, Read32(offset), index));
                // The read index advances after each copy, which returns that slot to the
                // producer.
                Volatile.Write(ref Long(offset + 16), ++read);
            }
        }
        // Records from all rings are merged by time, and ties fall back to sequence.
        result.Sort((a, b) => a.Record.Time == b.Record.Time ? a.Record.Sequence.CompareTo(b.Record.Sequence)
            : a.Record.Time.CompareTo(b.Record.Time));
        return result;
    }

    /// <summary>Releases resources owned by this instance.</summary>
    public unsafe void Dispose()
    {
        // Clearing the pointer makes a second Dispose skip ReleasePointer.
        if (pointer != null)
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            pointer = null;
        }
        view.Dispose();
        map.Dispose();
    }
}
