/*
 * Builds made-up PS2 disc contents in memory: ISO 9660 images, AFS archives with name tables, and
 * a minimal ELF. It then checks that disc import refuses each bad disc with its full message.
 * Other test classes reuse the MadeUpDisc helpers; Data lays out an imported File #1 folder from
 * them. ImportRefusesDisc writes one ISO per case, runs DiscImport.Ensure, and checks that the
 * refusal leaves nothing in the folder but the ISO.
 */
using System.Buffers.Binary;
using System.Text;

namespace Outbreak.Launcher.Tests;

/// <summary>Made-up discs: ISO 9660 images, AFS archives and a small ELF. No executable here is the supported one.</summary>
internal static class MadeUpDisc
{
    /// <summary>
    /// SYSTEM.CNF text whose BOOT2 line names the executable with the ";1" version suffix that ISO
    /// 9660 file names carry.
    /// </summary>
    internal static byte[] Cnf(string boot) => Encoding.ASCII.GetBytes($"BOOT2 = cdrom0:\\{boot};1\r\nVER = 2.00\r\n");

    internal static void Iso(string path, params (string Name, byte[] Data)[] files)
    {
        const int S = 2048;
        // Sectors 0–15 are the system area, 16 holds the primary volume descriptor, 17 the
        // terminator and 18 the root directory. Files start at 19, each rounded up to whole
        // sectors. For example, files of 300 and 3000 bytes give 19 + 1 + 2 = 22 sectors.
        var sectors = 19 + files.Sum(f => (f.Data.Length + S - 1) / S);
        var iso = new byte[sectors * S];
        // ISO 9660 both-endian field: the same 32-bit value little-endian, then big-endian in the
        // next four bytes.
        void Dual(int at, int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(iso.AsSpan(at), value);
            BinaryPrimitives.WriteInt32BigEndian(iso.AsSpan(at + 4), value);
        }
        int Record(int at, int lba, int length, bool directory, byte[] name)
        {
            // Record length is 33 fixed bytes plus the name, with one pad byte when the name
            // length is even. A one-byte name gives 34; "SLUS_207.65;1" (13 bytes) gives 46. The
            // method returns the offset just past the record.
            iso[at] = (byte)(33 + name.Length + (name.Length + 1) % 2);
            Dual(at + 2, lba);
            Dual(at + 10, length);
            // Flag byte 2 marks a directory; files get 0.
            iso[at + 25] = (byte)(directory ? 2 : 0);
            iso[at + 32] = (byte)name.Length;
            name.CopyTo(iso, at + 33);
            return at + iso[at];
        }
        // Sector 16 becomes a primary volume descriptor (type 1) and sector 17 a set terminator
        // (type 255). Both carry the "CD001" identifier and version 1.
        foreach (var (sector, type) in new[] { (16, 1), (17, 255) })
        {
            iso[sector * S] = (byte)type;
            "CD001"u8.CopyTo(iso.AsSpan(sector * S + 1));
            iso[sector * S + 6] = 1;
        }
        // Volume size in sectors at offset 80, then the 2048-byte logical block size at 128, both
        // little- and big-endian.
        Dual(16 * S + 80, sectors);
        BinaryPrimitives.WriteUInt16LittleEndian(iso.AsSpan(16 * S + 128), S);
        BinaryPrimitives.WriteUInt16BigEndian(iso.AsSpan(16 * S + 130), S);
        // The root directory record inside the descriptor points at sector 18, one sector long.
        Record(16 * S + 156, 18, S, true, [0]);
        // The root directory opens with its "." (name byte 0) and ".." (name byte 1) entries, both
        // pointing back at sector 18. next is where the first file record goes.
        int next = Record(Record(18 * S, 18, S, true, [0]), 18, S, true, [1]), lba = 19;
        foreach (var (name, data) in files)
        {
            // Each file gets a record with its ";1" name and current sector; its bytes go at that
            // sector, and lba advances by whole sectors.
            next = Record(next, lba, data.Length, false, Encoding.ASCII.GetBytes(name + ";1"));
            data.CopyTo(iso, lba * S);
            lba += (data.Length + S - 1) / S;
        }
        File.WriteAllBytes(path, iso);
    }

    /// <summary>An AFS archive with a name table (m0.bin, m1.bin, ...).</summary>
    internal static byte[] Afs(params byte[][] members)
    {
        // Rounds up to a multiple of 16; for example, 17 becomes 32.
        int Align(int value) => (value + 15) & ~15;
        var offsets = new int[members.Length];
        // The header is "AFS\0", the member count, one 8-byte offset/length pair per member, then
        // one more pair for the name table. That is 16 + 8n bytes, so three members start data at
        // Align(40) = 48.
        var at = Align(16 + members.Length * 8);
        // Each member starts at the current offset, and the next starts at the aligned end of this
        // one. After the loop, at is where the name table begins.
        for (var i = 0; i < members.Length; i++) (offsets[i], at) = (at, Align(at + members[i].Length));
        // The name table takes 48 bytes per member, each starting with that member's name.
        var b = new byte[at + members.Length * 48];
        "AFS\0"u8.CopyTo(b);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), members.Length);
        for (var i = 0; i < members.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8 + i * 8), offsets[i]);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(12 + i * 8), members[i].Length);
            members[i].CopyTo(b, offsets[i]);
            Encoding.ASCII.GetBytes($"m{i}.bin").CopyTo(b, at + i * 48);
        }
        // The extra pair after the member entries points at the name table and gives its size.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8 + members.Length * 8), at);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(12 + members.Length * 8), members.Length * 48);
        return b;
    }

    /// <summary>A 32-bit little-endian ELF whose one .rodata section (at 0x400000) holds these strings.</summary>
    internal static byte[] Elf(string rodata)
    {
        var strings = Encoding.ASCII.GetBytes(rodata);
        // Section headers follow the 52-byte ELF header and the strings, aligned to 4 bytes.
        var table = (52 + strings.Length + 3) & ~3;
        // Room for two 40-byte section headers: an all-zero null entry, then the .rodata entry.
        var b = new byte[table + 80];
        "\x7fELF"u8.CopyTo(b);
        (b[4], b[5], b[6]) = (1, 1, 1);
        // e_shoff at 0x20 points at the section headers; e_shentsize 40 is written at 0x2E and
        // e_shnum 2 at 0x30.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0x20), table);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(0x2E), 40);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(0x30), 2);
        strings.CopyTo(b, 52);
        // Fills the second section header: type 1 (PROGBITS), flags 2 (alloc), address 0x400000,
        // file offset 52 where the strings were copied, and their length.
        foreach (var (at, value) in new[] { (4, 1), (8, 2), (12, 0x400000), (16, 52), (20, strings.Length) })
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(table + 40 + at), value);
        return b;
    }

    /// <summary>
    /// 300 bytes counting 0..255 and wrapping back to 0. It is longer than any other member, so
    /// GamePakTests can subtract it from payload totals.
    /// </summary>
    internal static readonly byte[] Member = [.. Enumerable.Range(0, 300).Select(i => (byte)i)];

    /// <summary>An imported File #1 data folder: its three NETBIO archives (the first nests another), the executable and more.</summary>
    internal static string Data(string root)
    {
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        Directory.CreateDirectory(Path.Combine(data, "MOVIE"));
        // NETBIO00 nests a three-member archive as its first member, beside a plain four-byte
        // member.
        File.WriteAllBytes(Path.Combine(data, "NETBIO00.DAT"), Afs(Afs([1, 2, 3], Member, [4, 5]), [6, 7, 8, 9]));
        File.WriteAllBytes(Path.Combine(data, "NETBIO01.DAT"), Afs([10, 11]));
        File.WriteAllBytes(Path.Combine(data, "NETBIO02.DAT"), Afs([12]));
        File.WriteAllBytes(Path.Combine(data, "SLUS_207.65"), Elf("Press START\0\0\0\0\0Load game\0"));
        File.WriteAllBytes(Path.Combine(data, "SYSTEM.CNF"), Cnf("SLUS_207.65"));
        File.WriteAllBytes(Path.Combine(data, "MOVIE", "OPEN.PSS"), [13, 14, 15]);
        return data;
    }
}

public sealed class DiscImportTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("disc-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Theory]
    [InlineData(null, "SLUS_207.65", "This is not a bootable PS2 game ISO: SYSTEM.CNF is missing.")]
    [InlineData("SLUS_999.99", "SLUS_999.99", "Unsupported game or edition detected: PS2 disc, NTSC-U (North America), SLUS-99999.")]
    [InlineData("SLUS_209.84", "SLUS_209.84", "Wrong game selected. Detected Outbreak File #2, NTSC-U (North America), SLUS-20984. Select the matching game.")]
    [InlineData("SLUS_207.65", "SLUS_207.65", "Unsupported revision or modified/damaged executable. Detected Outbreak File #1, NTSC-U (North America), SLUS-20765; its SHA-256 does not match the supported build.")]
    public async Task ImportRefusesDisc(string? boot, string executable, string message)
    {
        var iso = Path.Combine(folder, "game.iso");
        (string, byte[])[] files = [(executable, MadeUpDisc.Elf("made up")), .. boot is null ? [] : new[] { ("SYSTEM.CNF", MadeUpDisc.Cnf(boot)) }];
        MadeUpDisc.Iso(iso, files);
        // Import is checked against the File #1 definition and its expected ELF. Every refusal
        // message ends with DiscValidation.Required after one space.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => DiscImport.Ensure(
            iso, GameDefinition.Find("file1"), DiscImport.ExpectedElf("file1"), null, default, folder));
        Assert.Equal(message + " " + DiscValidation.Required, error.Message);
        // A refused import must not leave extracted or partial files beside the ISO.
        Assert.DoesNotContain(Directory.EnumerateFileSystemEntries(folder), p => p != iso);
    }
}
