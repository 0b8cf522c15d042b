/*
 * Turns a 95-glyph, 20-by-20 bitmap atlas for printable ASCII into a complete TrueType font file
 * in memory. Each character's contours from FontContours.Trace become straight-line glyphs in
 * glyf, indexed by loca and measured in hmtx, alongside fixed header, mapping and naming tables.
 * The tables are then laid out behind a checksummed table directory, and a whole-file checksum is
 * patched into head.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace Outbreak.Launcher;

internal static class BitmapTypeface
{
    /// <summary>
    /// Writes big-endian fields; U16 keeps only the low 16 bits, so -128 becomes FF 80.
    /// </summary>
    sealed class BigEndianStream : MemoryStream
    {
        internal void U16(int v) { WriteByte((byte)(v>>8)); WriteByte((byte)v); }
        internal void U32(uint v) { U16((int)(v>>16)); U16((int)v); }
        internal void Pad() { while (Length%4!=0) WriteByte(0); }
    }

    /// <summary>
    /// Sums big-endian 32-bit words and zero-pads a short last word, so bytes 01 02 03 04 05 give
    /// 0x01020304 + 0x05000000.
    /// </summary>
    static uint Sum(byte[] data)
    {
        uint total = 0u;
        for (var offset = 0; offset < data.Length; offset += 4)
        {
            uint word = 0u;
            for (var position = 0; position < 4; position++)
                word = (word << 8) | (offset + position < data.Length ? data[offset + position] : 0u);
            total += word;
        }
        return total;
    }

    internal static byte[] Build(byte[,,] atlas, string family)
    {
        if (atlas.GetLength(0) != 95 || atlas.GetLength(1) != 20 || atlas.GetLength(2) != 20) throw new InvalidDataException("Expected 95 twenty-dot font glyphs.");
        // Ordinal sorting orders the tags by byte value, as the table directory needs, which puts
        // "OS/2" before the lowercase tags.
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        // These first loca and hmtx entries describe the empty glyph 0, so character c becomes
        // glyph c - 31.
        var glyf = new BigEndianStream(); var loca = new BigEndianStream(); var hmtx = new BigEndianStream(); loca.U32(0);
        hmtx.U16(384); hmtx.U16(0);
        var maxPoints = 0; var maxContours = 0;
        for (var c = 32; c <= 126; c++)
        {
            // A blank character writes no glyph data, so its offset equals the next one and its
            // glyph is empty.
            loca.U32((uint)glyf.Length);
            var parts = FontContours.Trace(atlas, c - 32);
            var points = parts.SelectMany(p => p).ToList();
            // Blank glyphs are 384 wide; other glyphs take the rightmost X plus 64, with a minimum
            // of 320, so 300 gives 364 and 200 gives 320.
            var advance = points.Count == 0 ? 384 : Math.Max(320, points.Max(p => p.X) + 64);
            hmtx.U16(advance); hmtx.U16(points.Count == 0 ? 0 : points.Min(p => p.X));
            if (points.Count == 0) continue;
            maxPoints = Math.Max(maxPoints, points.Count); maxContours = Math.Max(maxContours, parts.Count);
            glyf.U16(parts.Count); glyf.U16(points.Min(p=>p.X)); glyf.U16(points.Min(p=>p.Y)); glyf.U16(points.Max(p=>p.X)); glyf.U16(points.Max(p=>p.Y));
            // Contour ends are cumulative zero-based point indices, so parts of 4 and 6 points
            // write 3 and 9.
            var end = -1; foreach (var part in parts) { end += part.Count; glyf.U16(end); }
            glyf.U16(0);
            // Flag 1 makes every point on-curve with 16-bit coordinate deltas, so the outlines are
            // straight polygons.
            foreach (var _ in points) glyf.WriteByte(1);
            var last = 0; foreach (var p in points) { glyf.U16(p.X - last); last = p.X; }
            last = 0; foreach (var p in points) { glyf.U16(p.Y - last); last = p.Y; }
            glyf.Pad();
        }
        loca.U32((uint)glyf.Length); tables["glyf"] = glyf.ToArray(); tables["loca"] = loca.ToArray(); tables["hmtx"] = hmtx.ToArray();
        var head = new BigEndianStream(); head.U32(0x10000); head.U32(0x10000); head.U32(0); head.U32(0x5F0F3CF5); head.U16(3); head.U16(1280); head.Write(new byte[16]); head.U16(0); head.U16(-128); head.U16(1408); head.U16(1216); head.U16(0); head.U16(8); head.U16(2); head.U16(1); head.U16(0); tables["head"] = head.ToArray();
        var hhea = new BigEndianStream(); hhea.U32(0x10000); hhea.U16(1152); hhea.U16(-128); hhea.U16(0); hhea.U16(1408); hhea.U16(0); hhea.U16(0); hhea.U16(1408); hhea.U16(1); hhea.U16(0); hhea.U16(0); hhea.Write(new byte[10]); hhea.U16(96); tables["hhea"] = hhea.ToArray();
        var maxp = new BigEndianStream(); maxp.U32(0x10000); maxp.U16(96); maxp.U16(maxPoints); maxp.U16(maxContours); maxp.U16(0); maxp.U16(0); maxp.U16(1); maxp.Write(new byte[16]); tables["maxp"] = maxp.ToArray();
        // idDelta 0xFFE1 maps character 32 to (32 + 0xFFE1) mod 65536 = 1, which matches the glyph
        // numbering; the 0xFFFF segment is the required terminator.
        var cmap = new BigEndianStream(); cmap.U16(0); cmap.U16(1); cmap.U16(3); cmap.U16(1); cmap.U32(12); cmap.U16(4); cmap.U16(32); cmap.U16(0); cmap.U16(4); cmap.U16(4); cmap.U16(1); cmap.U16(0); cmap.U16(126); cmap.U16(0xFFFF); cmap.U16(0); cmap.U16(32); cmap.U16(0xFFFF); cmap.U16(0xFFE1); cmap.U16(1); cmap.U16(0); cmap.U16(0); tables["cmap"] = cmap.ToArray();
        var nameData = new BigEndianStream(); var names = new BigEndianStream();
        var records = new Dictionary<int,string> { [1]=family,[2]="Regular",[3]=family+" v1",[4]=family,[5]="Version 1.0",[6]=family.Replace(" ","")};
        names.U16(0); names.U16(records.Count); names.U16(6+12*records.Count);
        foreach (var record in records){var v=Encoding.BigEndianUnicode.GetBytes(record.Value);names.U16(3);names.U16(1);names.U16(0x409);names.U16(record.Key);names.U16(v.Length);names.U16((int)nameData.Length);nameData.Write(v);}
        names.Write(nameData.ToArray()); tables["name"] = names.ToArray();
        var post = new BigEndianStream(); post.U32(0x30000); post.U32(0); post.U16(-64); post.U16(32); post.Write(new byte[20]); tables["post"] = post.ToArray();
        var os2 = new BigEndianStream(); os2.U16(0); os2.U16(480); os2.U16(400); os2.U16(5); os2.U16(0); os2.U16(650); os2.U16(600); os2.U16(0); os2.U16(75); os2.U16(650); os2.U16(600); os2.U16(0); os2.U16(350); os2.U16(50); os2.U16(300); os2.U16(0); os2.Write(new byte[10]); os2.U32(1); os2.Write(new byte[12]); os2.Write("REO "u8); os2.U16(64); os2.U16(32); os2.U16(126); os2.U16(1152); os2.U16(-128); os2.U16(0); os2.U16(1216); os2.U16(128); tables["OS/2"] = os2.ToArray();
        var gasp = new BigEndianStream(); gasp.U16(0); gasp.U16(1); gasp.U16(0xFFFF); gasp.U16(2); tables["gasp"] = gasp.ToArray();
        var font=new BigEndianStream();
        var count = tables.Count;
        var power = 1; var search = 0;
        // With 11 tables this gives power 8 and search 3, so searchRange is 128 and rangeShift is
        // 176 - 128 = 48.
        while (power * 2 <= count) { power *= 2; search++; }
        font.U32(0x00010000); font.U16(count); font.U16(power * 16); font.U16(search); font.U16(count * 16 - power * 16);
        var offset = 12 + count * 16; var bodyHeadOffset = 0;
        foreach (var table in tables)
        {
            font.Write(Encoding.ASCII.GetBytes(table.Key)); font.U32(Sum(table.Value)); font.U32((uint)offset); font.U32((uint)table.Value.Length);
            if (table.Key == "head") bodyHeadOffset = offset;
            // The + binds tighter than &, so each length rounds up to a multiple of four, matching
            // the padding the body loop writes: 54 becomes 56.
            offset += table.Value.Length + 3 & ~3;
        }
        foreach (var table in tables) { font.Write(table.Value); font.Pad(); }
        var data = font.ToArray();
        // The checksum-adjustment field at head offset 8 was still zero when the file was summed,
        // so 0xB1B0AFBA minus that sum completes it.
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(bodyHeadOffset + 8), unchecked(0xB1B0AFBAu - Sum(data)));
        return data;
    }
}
