/*
 * Builds a skinned character preview scene from asset packs. LoadPak opens a zip, reads its JSON
 * index, picks the model member for the requested game and passes its bytes to Decode. Decode
 * rejects any bytes whose SHA-256 differs from KevinHash, then reads a small section directory
 * into textures, a bone hierarchy and four skinned meshes, splitting triangle strips into one
 * index list per texture. Nested model data is a tree of chunks, each with a 12-byte
 * type/count/size header, walked by Header and Children, and every read throws
 * InvalidDataException when out of range. Prepare then attaches a required idle animation and an
 * optional weapon. DecodeHandgun applies the same chunk, material and strip rules to a handgun
 * bank.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher;

internal static partial class GamePreviewAssets
{
    /// <summary>
    /// Decode compares the model's SHA-256 hex digest against this value, ignoring case, and
    /// refuses any other bytes.
    /// </summary>
    internal const string KevinHash = "964daa4c3ce1cf724e62b0e9cda79a88a4761c4899d159d0090ae5ba539b4baf";
    /// <summary>
    /// The cap is 2,097,152 bytes. It bounds both zip members and Decode input, which also keeps
    /// the int cast in LoadPak in range.
    /// </summary>
    private const int MaxModel = 2 * 1024 * 1024;

    /// <summary>
    /// Passes firstImport with "file1", then secondImport with "file2", to Load, and returns the
    /// first non-null scene. Only the listed exception types are caught, so a source that fails
    /// with one of them falls through to the next; any other exception propagates. Returns null
    /// when neither source yields a scene.
    /// </summary>
    internal static GamePreviewScene? LoadShared(string firstImport, string secondImport, string home)
    {
        foreach (var (source, game) in new[] { (firstImport, "file1"), (secondImport, "file2") })
            try { var scene = Load(source, game, home); if (scene is not null) return scene; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                       or JsonException or ArgumentException or NotSupportedException or OverflowException) { }
        return null;
    }
    /// <summary>
    /// Reads a little-endian int32. The bound is at &lt;= Length - 4, so a 10-byte array allows
    /// offsets 0 through 6 only.
    /// </summary>
    private static int I(byte[] b, int at)
    {
        if (at < 0 || at > b.Length - 4) throw new InvalidDataException("Incomplete preview asset.");
        return BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));
    }
    private static float F(byte[] b, int at)
    {
        // Reinterprets the raw bits as a float and rejects NaN and infinities, so they never reach
        // bone or vertex data.
        var v = BitConverter.Int32BitsToSingle(I(b, at));
        if (!float.IsFinite(v)) throw new InvalidDataException("Invalid preview coordinate.");
        return v;
    }
    private static Vector3 V(byte[] b, int at) => new(F(b, at), F(b, at + 4), F(b, at + 8));
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    /// <summary>
    /// Start is the offset of the 12-byte header, which holds type, count and size at +0, +4 and
    /// +8. Size includes the header, so Data is the payload start and End is one past the chunk.
    /// </summary>
    private readonly record struct Chunk(int Type, int Count, int Start, int Size)
    {
        internal int Data => Start + 12;
        internal int End => Start + Size;
    }
    /// <summary>
    /// Validates a header before use. Size must be at least 12 so sibling walks always advance, and
    /// the chunk must end by end. For example, at=100 with size=40 fails when end=130, because 100
    /// &gt; 130-40. Count is limited to 0..100000.
    /// </summary>
    private static Chunk Header(byte[] b, int at, int end)
    {
        int size = I(b, at + 8), count = I(b, at + 4);
        Require(size >= 12 && at >= 0 && at <= end - size && count >= 0 && count <= 100000, "Invalid preview model chunk.");
        return new(I(b, at), count, at, size);
    }
    /// <summary>
    /// Sibling chunks sit back to back inside the parent payload, and each is bounded by
    /// parent.End. A size that stops short of End makes the next Header call read the following
    /// bytes as another chunk.
    /// </summary>
    private static List<Chunk> Children(byte[] b, Chunk parent)
    {
        var result = new List<Chunk>(); int at = parent.Data;
        while (at < parent.End) { var child = Header(b, at, parent.End); result.Add(child); at = child.End; }
        Require(at == parent.End, "Incomplete preview model hierarchy.");
        return result;
    }
    /// <summary>
    /// Needs exactly one chunk of the given type. A missing type yields a default Chunk with Size
    /// 0, which the pattern turns into InvalidDataException. Duplicate types make SingleOrDefault
    /// throw InvalidOperationException instead.
    /// </summary>
    private static Chunk One(IEnumerable<Chunk> chunks, int type) => chunks.SingleOrDefault(c => c.Type == type) is { Size: > 0 } c ? c : throw new InvalidDataException("Missing preview model component.");

    /// <summary>
    /// Returns null when the zip has no assets.json or no index entry matches. It throws when the
    /// index names a different game or when a matching entry is malformed.
    /// </summary>
    internal static GamePreviewScene? LoadPak(string path, string game)
    {
        using var zip = ZipFile.OpenRead(path);
        Require(zip.Entries.Count <= 100000, "Too many preview asset members.");
        var index = zip.GetEntry("assets.json");
        if (index is null) return null;
        // Caps the index at 32 MiB before the JSON parser reads the stream.
        Require(index.Length <= 32L * 1024 * 1024, "Oversized preview asset index.");
        using var stream = index.Open();
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;
        Require(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("game", out var g)
                && g.ValueKind == JsonValueKind.String && g.GetString() == game, "Preview PAK belongs to another game.");
        Require(root.TryGetProperty("entries", out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() <= 100000,
                "Invalid preview asset index.");
        // The wanted index path ends in "508" for file2 and "491" for any other game value.
        var wanted = "NETBIO00.DAT/0/" + (game == "file2" ? "508" : "491");
        foreach (var item in list.EnumerateArray())
        {
            // Every entry needs a string path, even entries that are skipped afterwards.
            Require(item.ValueKind == JsonValueKind.Object && item.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String,
                    "Invalid preview asset path.");
            if (item.GetProperty("path").GetString() != wanted) continue;
            Require(item.TryGetProperty("file", out var f) && f.ValueKind == JsonValueKind.String, "Invalid preview asset member.");
            var file = f.GetString() ?? "";
            // The member name must be under 512 characters, contain no backslash, not start with
            // '/', and have no empty, "." or ".." segment. For example "models/a.bin" passes,
            // while "a//b" or "x/../y" fails.
            Require(file.Length < 512 && !file.Contains('\\') && !file.StartsWith('/') && file.Split('/').All(p => p is not "" and not "." and not ".."), "Unsafe preview asset member.");
            var model = zip.GetEntry(file) ?? throw new InvalidDataException("Missing Kevin model in the asset PAK.");
            Require(model.Length is > 0 and <= MaxModel, "Oversized preview model.");
            using var input = model.Open();
            // The int cast cannot overflow because Length was just limited to MaxModel.
            // ReadExactly throws EndOfStreamException if the entry holds fewer bytes.
            var data = new byte[(int)model.Length];
            input.ReadExactly(data);
            // Only the first matching entry is used. The returned scene has its animation
            // attached, plus a weapon when one is found.
            return Prepare(Decode(data, path), path, game);
        }
        return null;
    }
    /// <summary>
    /// Mutates and returns the same scene. A missing animation throws, while a missing weapon just
    /// leaves the scene without one.
    /// </summary>
    private static GamePreviewScene Prepare(GamePreviewScene scene, string source, string game)
    {
        var animation = GamePreviewAnimation.ReadFromSource(source, game);
        Require(animation is not null, "The original Kevin idle animation bank is missing from the asset pack or import.");
        scene.SetAnimation(animation!);
        if (GamePreviewWeapon.ReadFromSource(source, game) is { } weapon) scene.SetWeapon(weapon);
        return scene;
    }

    /// <summary>
    /// The hash check runs first, so every structural check below applies only to that one exact
    /// byte sequence.
    /// </summary>
    internal static GamePreviewScene Decode(byte[] b, string source = "owned asset")
    {
        int length = b.Length;
        Require(length is > 0 and <= MaxModel && Convert.ToHexString(SHA256.HashData(b)).Equals(KevinHash, StringComparison.OrdinalIgnoreCase),
                "Unsupported Kevin model revision.");
        var dir = new Dictionary<int, (int Off, int Size, int Flags)>();
        // The directory holds up to eight 16-byte records (id, offset, size, flags) in the first
        // 128 bytes, and an id of 0 ends it early. Offsets start at 128 or later, sections must
        // fit in the file, and TryAdd rejects repeated ids. The dictionary indexers below throw
        // KeyNotFoundException when an id is absent.
        for (int at = 0; at <= 112; at += 16)
        {
            int id = I(b, at); if (id == 0) break;
            int off = I(b, at + 4), size = I(b, at + 8), flags = I(b, at + 12);
            Require(off >= 128 && size >= 0 && off <= b.Length - size && dir.TryAdd(id, (off, size, flags)), "Invalid preview NBD directory.");
        }
        // In this section Flags is the texture count, from 1 to 8. Each texture is a 4-byte length
        // followed by that many compressed bytes, which are decompressed and then decoded as TIM2.
        var tim = dir[5784916]; var textures = new List<PreviewTexture>();
        int at0 = tim.Off; Require(tim.Flags > 0 && tim.Flags <= 8, "Invalid preview texture count.");
        for (int i = 0; i < tim.Flags; i++)
        {
            int n = I(b, at0); at0 += 4; Require(n > 0 && at0 <= tim.Off + tim.Size - n, "Invalid preview texture span.");
            textures.Add(DecodeTexture(GameControllerArtwork.DecompressTexture(b.AsSpan(at0, n)))); at0 += n;
        }
        // The skeleton is one root chunk. Its children of nonzero type are the joints, in index
        // order.
        var nbg = dir[4802625]; var rig = Header(b, nbg.Off, nbg.Off + nbg.Size);
        Require(rig.Type == -1073741824, "Invalid preview skeleton.");
        var joints = Children(b, rig).Where(c => c.Type != 0).ToArray(); length = joints.Length;
        Require(length is > 0 and <= 128, "Invalid preview joint count.");
        var bones = new GamePreviewScene.Bone[joints.Length];
        for (int i = 0; i < joints.Length; i++)
        {
            var joint = joints[i]; int p = joint.Data, id = I(b, p), parent = I(b, p + 4);
            // Each joint chunk is 268 bytes. Its payload id must equal its position, and the
            // parent must be -1 or an earlier joint, so parents always precede children.
            Require(joint.Size == 268 && id == i && parent is >= -1 and < 255 && parent < i, "Invalid preview joint hierarchy.");
            // Payload layout: scale at +16, rotation (x, y, z, w) at +32, translation at +48.
            var rotation = new System.Numerics.Quaternion(F(b, p + 32), F(b, p + 36), F(b, p + 40), F(b, p + 44));
            var scale = V(b, p + 16);
            Require(rotation.LengthSquared() > .0001f && scale.X != 0 && scale.Y != 0 && scale.Z != 0, "Invalid preview bind transform.");
            // For this joint type the stored transform is inverted: the rotation is conjugated and
            // the scale replaced by its reciprocal, so (2, 4, 0.5) becomes (0.5, 0.25, 2).
            // Normalizing afterwards makes the conjugate a true inverse rotation.
            if (joint.Type == 1073741827) { rotation = System.Numerics.Quaternion.Conjugate(rotation); scale = Vector3.One / scale; }
            bones[i] = new(parent, V(b, p + 48), System.Numerics.Quaternion.Normalize(rotation), scale);
        }
        // Within the model section, type 9 holds materials, type 10 texture references and type 2
        // mesh nodes.
        var mdl = dir[5197121]; var parts = Children(b, Header(b, mdl.Off, mdl.Off + mdl.Size));
        var materialGroup = Children(b, One(parts, 9)); var textureRefNode = Children(b, One(parts, 10));
        // A material's last int indexes the texture-reference list, and that reference's first
        // payload int is the texture index. materialTex therefore maps a material number to a
        // decoded texture.
        var materialTex = materialGroup.Select(c => { int refIx = I(b, c.End - 4); Require(refIx >= 0 && refIx < textureRefNode.Count, "Invalid preview material."); int texIx = I(b, textureRefNode[refIx].Data); Require(texIx >= 0 && texIx < textures.Count, "Invalid preview texture reference."); return texIx; }).ToArray();
        var meshes = new List<PreviewMesh>(); var skins = new List<GamePreviewScene.Skin>();
        foreach (var meshNode in Children(b, One(parts, 2)))
        {
            Require(meshNode.Type == 4, "Invalid preview mesh."); var attr = Children(b, meshNode);
            var posC = One(attr, 458752); var nrmC = One(attr, 524288); var stC = One(attr, 655360); length = posC.Count;
            // Each attribute has a 12-byte header, then 12 bytes per vertex for positions and
            // normals and 8 for texture coordinates. For 100 vertices that is 1212, 1212 and 812
            // bytes.
            Require(length is > 0 and <= 20000 && nrmC.Count == posC.Count && stC.Count == posC.Count && posC.Size == 12 + posC.Count * 12 && nrmC.Size == posC.Size && stC.Size == 12 + posC.Count * 8, "Invalid preview vertex attributes.");
            var positions = Enumerable.Range(0, posC.Count).Select(i => V(b, posC.Data + i * 12)).ToArray();
            var normals = Enumerable.Range(0, nrmC.Count).Select(i => V(b, nrmC.Data + i * 12)).ToArray();
            var coords = Enumerable.Range(0, stC.Count).Select(i => new Vector2(F(b, stC.Data + i * 8), F(b, stC.Data + i * 8 + 4))).ToArray();
            // The palette maps mesh-local bone slots to global bone indices.
            var palC = One(attr, 1048576); var palette = Enumerable.Range(0, palC.Count).Select(i => I(b, palC.Data + i * 4)).ToArray();
            Require(palette.All(i => i >= 0 && i < bones.Length), "Invalid preview bone palette.");
            // Per vertex, the weights hold a count from 1 to 4, then that many (local slot,
            // percent) pairs.
            var distC = One(attr, 786432); var influences = new GamePreviewScene.Influence[posC.Count][]; int d = distC.Data;
            for (int v = 0; v < posC.Count; v++)
            {
                int cnt = I(b, d); d += 4; Require(cnt is > 0 and <= 4 && d <= distC.End - cnt * 8, "Invalid preview skin weights.");
                influences[v] = new GamePreviewScene.Influence[cnt]; float total = 0; int n = 0;
                while (n < cnt)
                {
                    // Weights are stored as percentages, so 50 becomes 0.5. Each vertex's weights
                    // must sum to 1 within 0.0001, for example 60 plus 40.
                    int local = I(b, d); float weight = F(b, d + 4) / 100f;
                    Require(local >= 0 && local < palette.Length && weight is >= 0 and <= 1, "Invalid preview influence.");
                    influences[v][n] = new(palette[local], weight); total += weight; n++; d += 8;
                }
                Require(MathF.Abs(total - 1) < 0.0001f, "Invalid preview weight sum.");
            }
            Require(d == distC.End, "Trailing preview skin weights.");
            // The Skin and every mesh built from this node receive these same two zero-filled
            // arrays.
            var skinned = new Vector3[posC.Count]; var skinnedNormals = new Vector3[posC.Count];
            skins.Add(new(positions, normals, skinned, skinnedNormals, influences));
            // strC lists one group value per strip, in strip order. primRefs turns that value into
            // a material index.
            var refs = One(attr, 327680); var primRefs = Enumerable.Range(0, refs.Count).Select(i => I(b, refs.Data + i * 4)).ToArray();
            var strC = One(attr, 393216); int strIx = 0; var groups = new Dictionary<int, List<int>>();
            foreach (var prim in Children(b, One(attr, 5)))
            {
                Require(prim.Type is 196608 or 262144, "Unsupported preview primitive type."); int p = prim.Data;
                for (int s = 0; s < prim.Count; s++)
                {
                    // Only the low 31 bits are the vertex count.
                    var rawCount = unchecked((uint)I(b, p)); p += 4; int count = (int)(rawCount & int.MaxValue);
                    // A strip needs at least 3 indices, and its count*4 bytes must fit inside the
                    // primitive chunk.
                    Require(count is >= 3 and <= 20000 && p <= prim.End - count * 4 && strIx < strC.Count, "Invalid preview triangle strip.");
                    int group = I(b, strC.Data + strIx * 4); Require(group >= 0 && group < primRefs.Length, "Invalid preview strip material."); group = primRefs[group];
                    Require(group >= 0 && group < materialTex.Length, "Invalid preview material index.");
                    // Strips that resolve to the same texture append to one shared index list.
                    int tex = materialTex[group]; if (!groups.TryGetValue(tex, out var output)) groups[tex] = output = [];
                    // Each window of three indices forms a triangle, and degenerate ones are
                    // skipped. Odd positions swap the first two indices to keep the winding
                    // consistent, and the strip's top bit inverts that choice. For a,b,c,d,e this
                    // gives (a,b,c), (c,b,d), (c,d,e).
                    for (int i = 2; i < count; i++)
                    {
                        int x = I(b, p + (i - 2) * 4), y = I(b, p + (i - 1) * 4), z = I(b, p + i * 4);
                        Require(x >= 0 && x < posC.Count && y >= 0 && y < posC.Count && z >= 0 && z < posC.Count, "Invalid preview triangle index.");
                        if (x == y || y == z || x == z) continue; if ((i & 1) != 0 ^ ((rawCount & 0x8000_0000u) != 0u)) (x, y) = (y, x); output.Add(x); output.Add(y); output.Add(z);
                    }
                    p += count * 4; strIx++;
                }
                Require(p == prim.End, "Trailing preview topology.");
            }
            Require(strIx == strC.Count, "Incomplete preview material groups.");
            // Produces one PreviewMesh per texture used by this mesh node.
            foreach (var group in groups) meshes.Add(new(skinned, skinnedNormals, coords, group.Value.ToArray(), group.Key));
        }
        // Requires exactly four mesh nodes and at least one non-empty texture group.
        Require(meshes.Count > 0 && skins.Count == 4, "Incomplete Kevin preview model.");
        return new(meshes, textures, bones, [.. skins], source);
    }
    /// <summary>
    /// Decodes an indexed TIM2 image to RGBA. A zero at byte 5 places the picture header at 16,
    /// otherwise at 128. Here width holds the pixel-data byte count and palette holds the palette
    /// byte count.
    /// </summary>
    internal static PreviewTexture DecodeTexture(byte[] b)
    {
        Require(b.Length >= 64 && b.AsSpan(0, 4).SequenceEqual("TIM2"u8), "Invalid preview TIM2 texture.");
        int o = b[5] == 0 ? 16 : 128, total = I(b, o), palette = I(b, o + 4), width = I(b, o + 8);
        int pf = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + 12)), psm = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + 14));
        int clut = b[o + 18], bpp = b[o + 19]; var w = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + 20)); var h = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o + 22));
        // Only bpp values 4 and 5 are accepted, and the header, pixels and palette must fit inside
        // total. Palette entries are read as 4 bytes each.
        Require(w is > 0 and <= 1024 && h is > 0 and <= 1024 && pf >= 48 && total >= pf && o <= b.Length - total
                && width >= 0 && palette >= 0 && (long)pf + width + palette <= total
                && bpp is 4 or 5 && (clut & 63) == 3, "Unsupported preview texture encoding.");
        // bpp 4 needs 16 colours and w*h/2 pixel bytes, while bpp 5 needs 256 colours and w*h
        // bytes. For a 64x64 image that is 2048 or 4096 bytes.
        Require(psm == (bpp == 4 ? 16 : 256) && palette >= psm * 4 && width >= w * h / (bpp == 4 ? 2 : 1), "Incomplete preview indexed texture.");
        int data = o + pf, pal = data + width; var pixels = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            // At 4 bits per pixel, even pixels take the low nibble and odd pixels the high nibble.
            int local = bpp == 4 ? (b[data + i / 2] >> ((i & 1) * 4)) & 15 : b[data + i];
            // When bit 7 of clut is clear, bits 3 and 4 of an 8-bit index are swapped: 8 becomes
            // 16, 16 becomes 8, and 24 stays 24.
            if (bpp == 5 && (clut & 128) == 0) local = (local & ~24) | ((local & 8) << 1) | ((local & 16) >> 1);
            int src = pal + local * 4, dst = i * 4;
            pixels[dst] = b[src]; pixels[dst + 1] = b[src + 1]; pixels[dst + 2] = b[src + 2];
            // Alpha is doubled and clamped, so 64 becomes 128 and 128 becomes 255.
            pixels[dst + 3] = (byte)Math.Min(255, b[src + 3] * 2);
        }
        return new(w, h, pixels);
    }
    /// <summary>
    /// The bank starts with three tagged records at 0, 16 and 32, each holding a tag, offset and
    /// size, plus the texture count at 12. Unlike Decode, there is no hash check.
    /// </summary>
    internal static (List<PreviewMesh> Meshes, List<PreviewTexture> Textures) DecodeHandgun(byte[] b)
    {
        int tex = I(b, 4), texBytes = I(b, 8), texCount = I(b, 12), amo = I(b, 20);
        int amoBytes = I(b, 24), ahi = I(b, 36), ahiBytes = I(b, 40);
        Require(b.AsSpan(0, 4).SequenceEqual("TEX\0"u8) && b.AsSpan(16, 4).SequenceEqual("AMO\0"u8)
                && b.AsSpan(32, 4).SequenceEqual("AHI\0"u8) && tex >= 64 && texBytes >= 0 && tex <= b.Length - texBytes && texCount is > 0 and <= 64,
                "Invalid handgun model bank.");
        // The first object chunk holds a root id, and exactly one later chunk must carry it,
        // otherwise Single throws. That chunk's word at +80 must be 0.
        var parts = Children(b, Header(b, ahi, ahi + ahiBytes));
        var root = parts[0];
        Require(root.Type is int.MinValue or 0, "Invalid handgun object roots.");
        int rootId = I(b, root.Data);
        var asset = parts.Skip(1).Single(c => I(b, c.Data) == rootId);
        Require(I(b, asset.Start + 80) == 0, "The first object model is not the standard handgun.");
        // Materials use the same material and texture-reference scheme as Decode. Only the first
        // mesh node is read, with no skinning.
        var materials = Children(b, Header(b, amo, amo + amoBytes));
        var materialGroup = Children(b, One(materials, 9)); var textureRefNode = Children(b, One(materials, 10));
        var materialTex = materialGroup.Select(c =>
        {
            int refIx = I(b, c.End - 4);
            Require(refIx >= 0 && refIx < textureRefNode.Count, "Invalid handgun material.");
            int texIx = I(b, textureRefNode[refIx].Data);
            Require(texIx >= 0 && texIx < texCount, "Invalid handgun texture.");
            return texIx;
        }).ToArray();
        var meshes = Children(b, One(materials, 2));
        var attr = Children(b, meshes[0]);
        var posC = One(attr, 458752); var nrmC = One(attr, 524288); var stC = One(attr, 655360); int length = posC.Count;
        Require(length is > 0 and <= 20000 && posC.Size == 12 + posC.Count * 12
                && nrmC.Count == posC.Count && nrmC.Size == posC.Size && stC.Count == posC.Count && stC.Size == 12 + posC.Count * 8,
                "Invalid handgun mesh attributes.");
        var positions = Enumerable.Range(0, posC.Count).Select(i => V(b, posC.Data + i * 12)).ToArray();
        var normals = Enumerable.Range(0, nrmC.Count).Select(i => V(b, nrmC.Data + i * 12)).ToArray();
        var coords = Enumerable.Range(0, stC.Count).Select(i => new Vector2(F(b, stC.Data + i * 8), F(b, stC.Data + i * 8 + 4))).ToArray();
        var refs = One(attr, 327680); var primRefs = Enumerable.Range(0, refs.Count).Select(i => I(b, refs.Data + i * 4)).ToArray();
        var strC = One(attr, 393216); int strIx = 0; var prims = Children(b, One(attr, 5)); var groups = new Dictionary<int, List<int>>();
        foreach (var prim in prims)
        {
            Require(prim.Type is 196608 or 262144, "Unsupported handgun primitive type."); int p = prim.Data;
            for (int s = 0; s < prim.Count; s++)
            {
                // Only the low 31 bits are the vertex count.
                var rawCount = unchecked((uint)I(b, p)); p += 4; int count = (int)(rawCount & int.MaxValue);
                Require(count is >= 3 and <= 20000 && p <= prim.End - count * 4 && strIx < strC.Count, "Invalid handgun triangle strip.");
                int group = I(b, strC.Data + strIx * 4); Require(group >= 0 && group < primRefs.Length, "Invalid handgun group material.");
                group = primRefs[group];
                Require(group >= 0 && group < materialTex.Length, "Invalid handgun material index.");
                int textureIndex = materialTex[group];
                if (!groups.TryGetValue(textureIndex, out var triangles)) groups[textureIndex] = triangles = [];
                for (int i = 2; i < count; i++)
                {
                    int x = I(b, p + (i - 2) * 4), y = I(b, p + (i - 1) * 4), z = I(b, p + i * 4);
                    Require(x >= 0 && x < posC.Count && y >= 0 && y < posC.Count && z >= 0 && z < posC.Count, "Invalid handgun triangle index.");
                    if (x == y || y == z || x == z) continue;
                    // Uses the same strip winding rule as Decode: odd positions swap, and the top
                    // bit inverts.
                    if ((i & 1) != 0 ^ ((rawCount & 0x8000_0000u) != 0u)) (x, y) = (y, x);
                    triangles.Add(x); triangles.Add(y); triangles.Add(z);
                }
                p += count * 4;
                strIx++;
            }
            Require(p == prim.End, "Trailing handgun topology.");
        }
        // At least one triangle group must exist, so the returned mesh list is never empty.
        Require(strIx == strC.Count && groups.Count > 0, "Incomplete handgun topology.");
        var textureMap = new Dictionary<int, int>();
        var textures = new List<PreviewTexture>();
        int at = tex;
        // Every texture span is walked to advance the offset, but only textures referenced by a
        // group are decoded. textureMap renumbers them compactly, so groups using 0 and 3 map to 0
        // and 1.
        for (int i = 0; i < texCount; i++)
        {
            int n = I(b, at); at += 4;
            Require(n > 0 && at <= tex + texBytes - n, "Invalid handgun texture span.");
            if (groups.ContainsKey(i))
            {
                textureMap[i] = textures.Count;
                textures.Add(DecodeTexture(GameControllerArtwork.DecompressTexture(b.AsSpan(at, n))));
            }
            at += n;
        }
        // All handgun meshes share the positions, normals and coordinate arrays, and each carries
        // its own index list.
        return ([.. groups.Select(pair => new PreviewMesh(positions, normals, coords, pair.Value.ToArray(), textureMap[pair.Key]))], textures);
    }
}
