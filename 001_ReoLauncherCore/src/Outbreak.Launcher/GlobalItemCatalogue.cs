/*
 * Builds a merged item catalogue from the disc's NETBIO00.DAT, read as nested AFS archives.
 * Prepare walks each scenario archive for its object model bank, item definitions and, for
 * "file2", material tables, then keeps one entry per item id from the floor areas, merging
 * combination triples across areas. File #1 passes the model banks to GlobalItemModels. File #2
 * goes through PrepareFile2, which fits foreign items into each area's limits and writes per-area
 * banks, catalogues and a JSON report. Weapon motions are prepared next, then global-items.bin is
 * written and its path returned.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Outbreak.Launcher;

internal static class GlobalItemCatalogue
{
    internal static string Prepare(string discRoot, string logs, string game = "file1")
    {
        DiscImport.ExpectedElf(game);
        using var archive = File.OpenRead(Path.Combine(discRoot, "NETBIO00.DAT"));
        // The top-level archive starts at byte 0; nested archives are opened at a member's Origin,
        // which is already absolute in the file.
        var runtimeArchive = Archive(0, archive);
        var entries = new SortedDictionary<ushort, Entry>();
        var models = new Dictionary<int, byte[]>();
        var materials = new Dictionary<int, byte[]>();
        var scenarios = new Dictionary<int, List<byte[]>>();
        var itemRoot = game == "file2" ? Archive(runtimeArchive["romdata_usa.afs"].Origin, archive) : null;
        string[] floor = game == "file2"
            ? ["006", "010", "015", "026", "040"]
            : ["001", "002", "028", "035", "041"];
        // File #2 also loads seven more areas; they are kept in scenarios so PrepareFile2 can fit
        // items into them, but they never supply catalogue entries.
        foreach (var area in game == "file2" ? floor.Concat(new[] { "020", "021", "022", "023", "027", "029", "030" }).ToArray() : floor)
        {
            var scenario = Archive(runtimeArchive["r" + area + ".afs"].Origin, archive);
            var number = int.Parse(area, CultureInfo.InvariantCulture);
            var objects = scenario[$"OBJS{number:00}.NBD"];
            // Size caps bound each allocation before reading: 2 MiB here, 64 KiB for materials and
            // 1 MiB for definitions.
            if (objects.Size > 2_097_152)
            {
                throw new IOException("Object model bank is too large.");
            }
            models.Add(number, Range(objects.Origin, objects.Size, archive));
            if (itemRoot != null)
            {
                var material = itemRoot[$"objS{number:00}.mat"];
                if (material.Size > 65_536)
                {
                    throw new IOException("Object material table is too large.");
                }
                materials.Add(number, Range(material.Origin, material.Size, archive));
            }
            var definitions = scenario["item" + area + ".dat"];
            if (definitions.Size > 1_048_576)
            {
                throw new IOException("Item definitions are too large.");
            }
            var definitionData = Range(definitions.Origin, definitions.Size, archive);

            // Reads a 32-bit field with bounds checking and rejects values above int.MaxValue, so
            // every result is usable as a non-negative int offset or count.
            int U32(int at)
            {
                if (at < 0 || at > definitionData.Length - 4)
                {
                    throw new IOException("Invalid item definition offset.");
                }
                var result = BitConverter.ToUInt32(definitionData, at);
                if (result > int.MaxValue)
                {
                    throw new IOException("Invalid item definition value.");
                }
                return (int)result;
            }

            byte[] Slice(int at, int size)
            {
                if (at < 0 || size < 0 || at > definitionData.Length - size)
                {
                    throw new IOException("Incomplete item definitions.");
                }
                return definitionData.AsSpan(at, size).ToArray();
            }

            // Offset 0 points to a section whose fields at +4, +16, +20 and +28 give the record
            // count and the supply, scale and combination tables relative to it; offset 16 points
            // to the type table, whose first value must equal the record count. checked throws
            // OverflowException if an offset sum overflows.
            var origin = U32(0);
            var typeData = U32(16);
            var records = U32(origin + 4);
            var supply = checked(origin + U32(origin + 16));
            var scale = checked(origin + U32(origin + 20));
            var combination = checked(origin + U32(origin + 28));
            if (U32(origin) != 3 || records < 1 || records > 128 || U32(typeData) != records)
            {
                throw new IOException("Unsupported item definitions.");
            }
            var list = new List<byte[]>();
            // Every record is stored per area, including ones filtered out below, because
            // PrepareFile2 needs each area's full native list.
            scenarios.Add(number, list);
            for (var i = 0; i < records; i++)
            {
                // Each record is 24 bytes; record i's scale entry is 4 bytes at scale + i*4 and
                // its priority entry 8 bytes at typeData + 4 + i*8.
                var metadata = Slice(supply + i * 24, 24);
                list.Add(metadata);
                if (!floor.Contains(area))
                {
                    continue;
                }
                var id = BitConverter.ToUInt16(metadata, 18);
                // Ids of 600 or more are dropped; for File #2, ids above 401, id 312, and ids
                // below 200 whose flag bit 0x1 is clear are dropped as well.
                if (id >= 600 ||
                    (game == "file2" && (id > 401 || id == 312 ||
                        (id < 200 && (BitConverter.ToUInt32(metadata, 0) & 1) == 0))))
                {
                    continue;
                }
                // The first area that defines an id supplies its metadata, scale and priority;
                // later areas only add combinations, and the SortedSet drops duplicate triples.
                if (!entries.TryGetValue(id, out var entry))
                {
                    entry = new Entry(metadata, Slice(scale + i * 4, 4), Slice(typeData + 4 + i * 8, 8), []);
                    entries.Add(id, entry);
                }
                var first = BitConverter.ToUInt16(metadata, 4);
                // 65535 denotes none.
                if (first != 65_535)
                {
                    // metadata[4..5] is the first index into the combination table and metadata[6]
                    // the number of triples, each three 16-bit values; e.g. first 10 and n 1 reads
                    // 6 bytes at combination + 26.
                    for (var n = 0; n < metadata[6]; n++)
                    {
                        var combo = Slice(combination + (first + n * 3) * 2, 6);
                        entry.Combinations.Add((BitConverter.ToUInt16(combo, 0), BitConverter.ToUInt16(combo, 2), BitConverter.ToUInt16(combo, 4)));
                    }
                }
            }
        }
        if (entries.Count is < 1 or > 128)
        {
            throw new IOException("Global item catalogue exceeds native capacity.");
        }
        if (game == "file2")
        {
            PrepareFile2(entries, scenarios, models, materials, logs);
        }
        else
        {
            GlobalItemModels.Prepare(models, logs);
        }
        GlobalWeaponMotions.Prepare(discRoot, logs, game);
        var path = Path.Combine(logs, "global-items.bin");
        WriteCatalogue(path, entries);
        return path;
    }

    /// <summary>
    /// Metadata, Scale and Priority are raw 24-, 4- and 8-byte slices; Combinations is sorted so
    /// the written catalogue is deterministic.
    /// </summary>
    private sealed record Entry(byte[] Metadata, byte[] Scale, byte[] Priority,
        SortedSet<(ushort A, ushort B, ushort C)> Combinations);

    /// <summary>
    /// Decides whether an item may join a File #2 area's bank. A fixed set of ids, flag 0x8000000
    /// or a zero 16-bit field at offset 8 excludes it; otherwise it needs an id from 200 to 499,
    /// flag 0x4, or flag 0x1 without 0x4, and flag 0x40 is allowed only in that last case.
    /// </summary>
    private static bool Candidate(byte[] metadata)
    {
        var id = BitConverter.ToUInt16(metadata, 18);
        if (id >= 600 || id is 312 or 402 or 404 or 450)
        {
            return false;
        }
        var flags = BitConverter.ToUInt32(metadata, 0);
        if ((flags & 0x8000000) != 0 || BitConverter.ToUInt16(metadata, 8) == 0)
        {
            return false;
        }
        var fileTwoExtra = (flags & 1) != 0 && (flags & 4) == 0;
        return ((id is >= 200 and < 300) || fileTwoExtra || (flags & 4) != 0 || id is >= 300 and < 500) &&
            ((flags & 0x40) == 0 || fileTwoExtra);
    }

    /// <summary>
    /// For each area, treats the native records as fixed and adds global items one by one in id
    /// order while every limit holds, so an earlier id can take room a later one would have needed.
    /// </summary>
    private static void PrepareFile2(SortedDictionary<ushort, Entry> entries,
        Dictionary<int, List<byte[]>> scenarios, Dictionary<int, byte[]> models,
        Dictionary<int, byte[]> materials, string logs)
    {
        var banks = new GlobalItemModels.PreparedBanks(models, materials);
        var importable = banks.Types;
        var modelFolder = Path.Combine(logs, "global-models");
        Directory.CreateDirectory(modelFolder);
        var report = new List<object>();
        foreach (var (area, native) in scenarios)
        {
            var nativeIds = native.Select(r => BitConverter.ToUInt16(r, 18)).ToHashSet();
            // bank starts with the native candidates and grows with each accepted id; it selects
            // which models and materials get built.
            var bank = native.Where(Candidate).Select(r => BitConverter.ToUInt16(r, 18)).ToHashSet();
            // One flag per 16-bit combination slot; native ranges are marked first so additions
            // only take free space.
            var occupied = new bool[480];
            foreach (var record in native)
            {
                var size = record[6] * 3;
                var first = BitConverter.ToUInt16(record, 4);
                if (first == 65535 || size == 0)
                {
                    continue;
                }
                if (first + size > occupied.Length)
                {
                    throw new IOException("Native item combinations exceed their buffer.");
                }
                Array.Fill(occupied, true, first, size);
            }
            var additions = new SortedDictionary<ushort, Entry>();
            var rejected = new List<ushort>();
            foreach (var (id, entry) in entries)
            {
                if (nativeIds.Contains(id) || !Candidate(entry.Metadata))
                {
                    continue;
                }
                // Scans in steps of 3 for the first free window of remaining slots; e.g. if native
                // combinations fill slots 0 to 8 and the item has two triples, windows at 0, 3 and
                // 6 overlap and firstFree ends at 9. An item with no combinations gets firstFree
                // 0.
                var remaining = entry.Combinations.Count * 3;
                var firstFree = 0;
                while (firstFree + remaining <= occupied.Length &&
                    occupied.AsSpan(firstFree, remaining).Contains(true))
                {
                    firstFree += 3;
                }
                // Root and material counts are measured for the bank as it would be with this id
                // added, and each must stay at or under 96.
                var requiredSolids = bank.Append(id).ToHashSet();
                var capacityFull = native.Count + additions.Count >= 128 ||
                    firstFree + remaining > occupied.Length ||
                    !importable.Contains(id) ||
                    banks.RootCount(area, requiredSolids) > 96 ||
                    banks.MaterialCount(area, requiredSolids) > 96;
                if (capacityFull)
                {
                    rejected.Add(id);
                    continue;
                }
                additions.Add(id, entry);
                bank.Add(id);
                Array.Fill(occupied, true, firstFree, remaining);
            }
            // The material table is built from the finished bank bytes and the floor availability
            // from the material table, so these steps must stay in this order.
            var bytes = banks.Build(area, bank);
            File.WriteAllBytes(Path.Combine(modelFolder, $"OBJS{area:00}.NBD"), bytes);
            var materialBytes = banks.BuildMaterials(area, bank, bytes);
            File.WriteAllBytes(Path.Combine(modelFolder, $"OBJS{area:00}.MAT"), materialBytes);
            File.WriteAllBytes(Path.Combine(logs, $"global-items-{area:000}.floor"),
                banks.Availability(materialBytes));
            WriteCatalogue(Path.Combine(logs, $"global-items-{area:000}.bin"), additions);
            report.Add(new
            {
                area,
                native = native.Count,
                added = additions.Keys,
                rejected,
                occupied = native.Count + additions.Count,
                occupiedSlots = occupied.Count(v => v),
                rootSets = banks.RootCount(area, bank),
                materialSets = banks.MaterialCount(area, bank),
                bankBytes = bytes.Length
            });
        }
        File.WriteAllText(Path.Combine(logs, "global-items-file2.json"),
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Writes an 8-byte signature, a 32-bit entry count, then per entry in id order the 16-bit id,
    /// the raw metadata, scale and priority slices, a 16-bit triple count and the triples.
    /// BinaryWriter is little-endian, and each entry takes 40 + 6 × triples bytes.
    /// </summary>
    private static void WriteCatalogue(string path, SortedDictionary<ushort, Entry> entries)
    {
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RGIC1\0\0\0"u8);
        writer.Write(entries.Count);
        foreach (var (id, entry) in entries)
        {
            writer.Write(id);
            writer.Write(entry.Metadata);
            writer.Write(entry.Scale);
            writer.Write(entry.Priority);
            writer.Write((ushort)entry.Combinations.Count);
            foreach (var (a, b, c) in entry.Combinations)
            {
                writer.Write(a);
                writer.Write(b);
                writer.Write(c);
            }
        }
    }

    /// <summary>
    /// Reads exactly size bytes at an absolute offset after checking that the range fits the file;
    /// ReadExactly throws if the stream ends early.
    /// </summary>
    private static byte[] Range(long offset, int size, FileStream archive)
    {
        if (offset < 0 || size < 0 || offset > archive.Length - size)
        {
            throw new IOException("Item catalogue archive range is invalid.");
        }
        archive.Position = offset;
        var bytes = new byte[size];
        archive.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Parses an AFS table at origin: signature and member count, then count pairs of 32-bit offset
    /// and size relative to origin, then the name table's offset and size, with 48-byte name
    /// records whose first 32 bytes hold the name. Returned origins are absolute.
    /// </summary>
    private static Dictionary<string, (long Origin, int Size)> Archive(long origin, FileStream archive)
    {
        var header = Range(origin, 8, archive);
        if (!header.AsSpan(0, 4).SequenceEqual("AFS\0"u8))
        {
            throw new IOException("Item catalogue archive is not AFS.");
        }
        var count = BitConverter.ToInt32(header, 4);
        if (count is < 1 or > 65_536)
        {
            throw new IOException("Invalid item archive count.");
        }
        var span = Range(origin + 8, checked(count * 8 + 8), archive);
        var names = BitConverter.ToUInt32(span, count * 8);
        // The name table must hold at least 48 bytes per member.
        if (BitConverter.ToUInt32(span, count * 8 + 4) < (uint)count * 48)
        {
            throw new IOException("Item archive names are missing.");
        }
        var members = new Dictionary<string, (long Origin, int Size)>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < count; i++)
        {
            var raw = Range(origin + names + i * 48L, 32, archive);
            var name = Encoding.ASCII.GetString(raw).TrimEnd('\0', ' ');
            var sectorOffset = BitConverter.ToUInt32(span, i * 8);
            var sectorSize = BitConverter.ToUInt32(span, i * 8 + 4);
            if (origin + sectorOffset > archive.Length - sectorSize || sectorSize > int.MaxValue)
            {
                throw new IOException("Invalid item archive member.");
            }
            // On a duplicate name the first member is kept; a duplicate is fatal only for names
            // this class looks up, those starting with objS or item or ending in .afs.
            if (!members.TryAdd(name, (origin + sectorOffset, (int)sectorSize)) &&
                (name.StartsWith("objS", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("item", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(".afs", StringComparison.OrdinalIgnoreCase)))
            {
                throw new IOException("Ambiguous item archive member.");
            }
        }
        return members;
    }
}
