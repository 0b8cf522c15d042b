/*
 * Rebuilds player motion banks so that weapon clips missing from them are copied in from donor
 * banks, and writes one rebuilt bank per player motion member of the disc's nested AFS archive.
 * Prepare finds members through two AFS directory reads, loads the donors once, and passes each
 * target with them to Merge. Merge parses each bank into forty offset tables plus a map of
 * compressed clips, fills gaps in groups 4 and 24 from donors, and rewrites the bank with
 * identical clips stored once. If a table's row limit would be exceeded, Merge reruns itself
 * admitting only grenade entries, and throws if that still overflows.
 */
using System.Security.Cryptography;

namespace Outbreak.Launcher;

/// <summary>Makes every weapon clip available to the native player keyed-clip table.</summary>
internal static class GlobalWeaponMotions
{
    const int Groups = 40;   // forty tables of five-entry rows
    const int Header = 0x148; // two header words followed by 40 count/offset pairs
    const int Maximum = 0x300000; // largest bank the native scratch space accepts
    /// <summary>
    /// Table entry meaning no clip; Parse skips it, and Merge writes it both as the placeholder and
    /// as the final value of every empty entry.
    /// </summary>
    const uint Missing = uint.MaxValue;

    /// <summary>Merges the shipped bank with the clips found in the donor banks.</summary>
    internal static byte[] Merge(byte[] original, IReadOnlyList<byte[]> additions, bool grenadeOnly = false)
    {
        // Parse throws on any malformed bank, so one bad donor stops the whole merge instead of
        // being skipped.
        var source = Parse(original);
        var candidates = additions.Select(Parse).ToArray();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Header space is reserved now and filled in once all table and clip positions are known.
        writer.Write(new byte[Header]);
        var clips = new Dictionary<string, (uint Offset, byte[] Data)>();
        var rows = new byte[Groups][][];
        var outputs = new uint[Groups][];
        var offsets = new uint[Groups];
        for (int group = 0; group < Groups; group++)
        {
            // Only groups 4 and 24, one in each twenty-group half, take donor clips; every other
            // group is copied from the source as it stands.
            bool player2 = group % 20 == 4;
            int count = source.Tables[group].Length;
            // A longer donor table lengthens the output table so entries past the source's end can
            // be filled; with no donors the source count is kept.
            if (player2) count = Math.Max(count, candidates.Select(candidate => candidate.Tables[group].Length).DefaultIfEmpty(0).Max());
            rows[group] = new byte[count][];
            outputs[group] = new uint[count];
            Array.Fill(outputs[group], Missing);
            // Tables are laid out back to back after the header, with placeholder entries that are
            // overwritten at the end.
            offsets[group] = checked((uint)stream.Position);
            for (int motion = 0; motion < count; motion++)
            {
                // Entries past the source table's end, or marked Missing, start out null.
                byte[]? data = motion < source.Tables[group].Length && source.Tables[group][motion] != Missing
                    ? source.Clips[source.Tables[group][motion]] : null;
                // Missing weapon motions are taken from the first donor bank that has them;
                // the fallback pass only takes the grenade range.
                if (data == null && player2 && (!grenadeOnly || motion is >= 325 and < 350))
                    foreach (var donor in candidates)
                        if (motion < donor.Tables[group].Length && donor.Tables[group][motion] != Missing)
                        {
                            // Donors are searched in list order, so the earliest donor wins when
                            // several hold the same entry.
                            data = donor.Clips[donor.Tables[group][motion]];
                            break;
                        }
                rows[group][motion] = data!;
                writer.Write(Missing);
            }
        }
        // Each native player table holds at most 200 referenced rows. When the full merge
        // would overflow, retry with grenade motions only.
        for (int table = 0; table < 2; table++)
        {
            int references = 0;
            // Counts five-entry rows holding at least one clip; a 15-entry group whose middle row
            // is empty adds 2.
            for (int group = table * 20; group < (table + 1) * 20; group++)
                for (int motion = 0; motion < rows[group].Length; motion += 5)
                    if (rows[group].Skip(motion).Take(5).Any(c => c != null)) references++;
            if (references > 200)
            {
                // Entries 325 to 349 are rows 65 to 69; the retry rebuilds everything from the
                // inputs and admits donor clips only there.
                if (!grenadeOnly) return Merge(original, additions, grenadeOnly: true);
                throw new IOException("Player weapon motions exceed the native scenario clip table.");
            }
        }
        for (int group = 0; group < Groups; group++)
            for (int motion = 0; motion < rows[group].Length; motion++)
            {
                var data = rows[group][motion];
                if (data is null) continue;
                // Clips are deduplicated by content across all groups, so a clip shared by source
                // and donor, or by two groups, is stored once and every such entry points at it.
                string hash = Convert.ToHexString(SHA256.HashData(data));
                if (clips.TryGetValue(hash, out var existing))
                {
                    // A hash match is confirmed byte by byte before the offset is reused.
                    if (!existing.Data.AsSpan().SequenceEqual(data)) throw new IOException("Player motion hash collision.");
                    outputs[group][motion] = existing.Offset;
                    continue;
                }
                while (stream.Position % 4 != 0) writer.Write((byte)0);
                uint offset = checked((uint)stream.Position);
                // Subtracting from Maximum keeps the test free of overflow; each clip must end at
                // or below the same bound Parse applies on reading.
                if (offset > Maximum - data.Length) throw new IOException("Merged player motions exceed native scratch space.");
                writer.Write(data);
                clips.Add(hash, (offset, data));
                outputs[group][motion] = offset;
            }
        // The header is rewritten in place: words 0 and 5, which Parse checks, then one entry
        // count and table offset per group.
        stream.Position = 0;
        writer.Write(0u);
        writer.Write(5u);
        for (int group = 0; group < Groups; group++)
        {
            writer.Write(outputs[group].Length);
            writer.Write(offsets[group]);
        }
        // Placeholders from the first pass are replaced with final clip offsets, or Missing for
        // empty entries.
        for (int group = 0; group < Groups; group++)
        {
            stream.Position = offsets[group];
            foreach (uint offset in outputs[group]) writer.Write(offset);
        }
        return stream.ToArray();
    }

    /// <summary>Writes a merged motion bank for each player motion member into the global-motions folder.</summary>
    internal static void Prepare(string discRoot, string logs, string game = "file1")
    {
        DiscImport.ExpectedElf(game);
        string archivePath = Path.Combine(discRoot, "NETBIO00.DAT");
        using var archive = File.OpenRead(archivePath);
        // The outer directory starts at byte 0; the nested one is read at that member's absolute
        // offset, so its member offsets also come back absolute.
        var descriptors = ReadAfsDescriptors(0);
        var rom = ReadAfsDescriptors(descriptors["romdata_usa.afs"].Offset);
        // This bank is a resident system bank, not an animation used only by the
        // first scenario/event that happens to touch it. Add the same donor motions
        // to every player motion bank rather than patching any individual owner.
        string[] donors = game == "file2" ? rom.Keys.Where(n => n.StartsWith("pc_", StringComparison.Ordinal) && n.EndsWith(".bin", StringComparison.Ordinal) && int.TryParse(n.AsSpan(3, n.Length - 7), out int i) && i is >= 200 and <= 320).Order(StringComparer.Ordinal).ToArray()
            : ["pc_000.bin", "pc_001.bin", "pc_002.bin", "pc_028.bin", "pc_035.bin", "pc_041.bin"];
        // For file2 the donors are every pc_NNN.bin with NNN from 200 to 320, in ordinal name
        // order; pc_250.bin qualifies through the three characters between prefix and suffix.
        if (donors.Length == 0) throw new IOException("Player weapon motion sources are missing.");
        byte[][] additions = donors.Select(n => ReadMember(n)).ToArray();
        string output = Path.Combine(logs, "global-motions");
        Directory.CreateDirectory(output);
        // file2 targets pc_200 to pc_320, otherwise pc_001 to pc_082 and pc_777; both add pc_994
        // to pc_999.
        foreach (int id in (game == "file2" ? Enumerable.Range(200, 121) : Enumerable.Range(1, 82).Concat([777])).Concat([994, 995, 996, 997, 998, 999]))
        {
            string name = $"pc_{id:000}.bin";
            // Ids absent from the archive are skipped without error.
            if (!rom.ContainsKey(name)) continue;
            // Every target is merged against the same donor list, including a target that is
            // itself a donor.
            File.WriteAllBytes(Path.Combine(output, name.ToUpperInvariant()), Merge(ReadMember(name), additions));
        }

        byte[] ReadRange(long offset, int count)
        {
            // Rejects any range ending past the archive; subtracting from the length keeps the
            // test free of overflow.
            if (offset < 0 || count < 0 || offset > archive.Length - count) throw new IOException("Invalid player motion archive range.");
            byte[] data = new byte[count];
            archive.Position = offset;
            archive.ReadExactly(data);
            return data;
        }

        Dictionary<string, (long Offset, int Length)> ReadAfsDescriptors(long origin)
        {
            byte[] header = ReadRange(origin, 8);
            if (!header.AsSpan(0, 4).SequenceEqual("AFS\0"u8)) throw new IOException("Invalid player motion archive.");
            int count = checked((int)U(header, 4));
            if (count is < 1 or > 65_536) throw new IOException("Invalid player motion archive count.");
            // Reads count offset/length pairs plus one trailing pair giving the name table's
            // offset and size.
            byte[] table = ReadRange(origin + 8, checked(count * 8 + 8));
            uint names = U(table, count * 8);
            // Each name record takes 48 bytes, of which the first 32 hold the padded name.
            if (U(table, count * 8 + 4) < count * 48) throw new IOException("Player motion archive names are missing.");
            var result = new Dictionary<string, (long Offset, int Length)>(StringComparer.Ordinal);
            for (int index = 0; index < count; index++)
            {
                // Name offsets, like member offsets, are relative to this directory's origin.
                string name = System.Text.Encoding.ASCII.GetString(ReadRange(origin + names + index * 48L, 32)).TrimEnd('\0', ' ');
                uint offset = U(table, index * 8), length = U(table, index * 8 + 4);
                if (length > int.MaxValue || origin + offset > archive.Length - length) throw new IOException("Invalid player motion archive member.");
                // A repeated name keeps its first entry and is an error only for the nested
                // archive and pc_ members, the ones this code reads.
                if (!result.TryAdd(name, (origin + offset, (int)length)) && (name == "romdata_usa.afs" || name.StartsWith("pc_", StringComparison.Ordinal)))
                    throw new IOException("Ambiguous player motion archive member.");
            }
            return result;
        }

        byte[] ReadMember(string name)
        {
            var (offset, length) = rom[name];
            // Members are capped at the same Maximum that Parse enforces.
            if (length > Maximum) throw new IOException("Player motion member is too large.");
            return ReadRange(offset, length);
        }
    }

    /// <summary>
    /// Tables hold raw clip offsets per group; Clips maps each distinct offset to a copy of its
    /// bytes.
    /// </summary>
    sealed record Bank(byte[] Data, uint[][] Tables, Dictionary<uint, byte[]> Clips);

    static Bank Parse(byte[] data)
    {
        // A bank starts with words 0 and 5, followed at byte 8 by forty count/offset pairs.
        if (data.Length < Header || data.Length > Maximum || U(data, 0) != 0 || U(data, 4) != 5) throw new IOException("Unsupported player motion bank.");
        var tables = new uint[Groups][];
        var clips = new Dictionary<uint, byte[]>();
        for (int group = 0; group < Groups; group++)
        {
            uint entries = U(data, 8 + group * 8), offset = U(data, 12 + group * 8);
            // At most 500 entries, or 100 five-entry rows, in a 4-byte-aligned table lying wholly
            // after the header and inside the bank.
            if (entries > 500 || entries % 5 != 0 || (offset & 3) != 0 || offset < Header || offset > data.Length || entries * 4 > data.Length - offset)
                throw new IOException("Invalid player motion table.");
            var values = new uint[entries];
            for (int i = 0; i < values.Length; i++)
            {
                uint clip = U(data, checked((int)offset + i * 4)); values[i] = clip;
                // Clips are keyed by offset, so entries or groups pointing at one clip copy it
                // once.
                if (clip == Missing || clips.ContainsKey(clip)) continue;
                if ((clip & 3) != 0 || clip < Header || clip > data.Length - 12) throw new IOException("Invalid player motion clip offset.");
                uint method = U(data, (int)clip), length = U(data, (int)clip + 8);
                // A clip must begin with one of the two accepted method words and hold its own
                // total length, at least 12 bytes, at byte 8.
                if ((method is not (0x80000001 or 0x80000002)) || length < 12 || length > data.Length - clip) throw new IOException("Invalid compressed player motion clip.");
                clips.Add(clip, data.AsSpan((int)clip, (int)length).ToArray());
            }
            tables[group] = values;
        }
        return new Bank(data, tables, clips);
    }

    static uint U(byte[] data, int offset)
    {
        // Any offset leaving fewer than four bytes throws IOException, so all malformed-bank
        // errors share one exception type.
        if (offset < 0 || offset > data.Length - 4) throw new IOException("Incomplete player motions.");
        return BitConverter.ToUInt32(data, offset);
    }
}
