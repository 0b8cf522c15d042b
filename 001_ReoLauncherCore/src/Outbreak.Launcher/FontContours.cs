/*
 * Rebuilds closed outline polygons for one glyph of a 20×20 grid of per-pixel levels using
 * marching squares. Each 2×2 cell of samples adds directed edges between interpolated points on
 * its sides, and the edges are then chained into loops. Points are in 1/64-pixel units, shifted so
 * the leftmost inked column sits at zero, and flipped vertically.
 */
namespace Outbreak.Launcher;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Turns stored font glyphs back into the game's polygon vertices.</summary>
internal static class FontContours
{
    internal readonly record struct Point(int X, int Y);

    /// <summary>Marching squares over the 1:1 glyph pixels.</summary>
    internal static List<List<Point>> Trace(byte[,,] glyphs, int glyph)
    {
        // Maps each crossing point to the next point along its contour; Add throws if two cells
        // emit the same start point.
        var edges = new Dictionary<Point, Point>();
        const int dims = 20;
        int shift = dims;
        // The break leaves only the inner loop, so shift is the smallest inked x over all rows; a
        // glyph with no sample of at least 2 yields no contours.
        for (int y = 0; y < dims; y++)
            for (int x = 0; x < dims; x++)
                if (glyphs[glyph, x, y] >= 2) { shift = Math.Min(shift, x); break; }
        if (shift == dims) return [];
        // Pads the grid with a zero border so glyphs touching the edge still close, mapping padded
        // (x, y) to grid (x-1, y-1).
        int Adj(int x, int y) => x is < 1 or > dims || y is < 1 or > dims ? 0 : glyphs[glyph, x - 1, y - 1];
        // Sides are 0 top a→b, 1 right b→c, 2 bottom d→c and 3 left a→d; the point sits where the
        // level crosses 1.5, in 64ths: from 0 to 3 gives 96/3 = 32, and from 1 to 4 gives 32/3 =
        // 10 after truncation.
        Point EdgePoint(int edge, int x, int y, int a, int b, int c, int d)
        {
            int From() => edge switch { 0 => a, 1 => b, 2 => d, _ => a };
            int To() => edge switch { 0 => b, 1 => c, 2 => c, _ => d };
            int X() => edge == 1 ? x + 1 : x;
            int Y() => edge == 2 ? y + 1 : y;
            int along = (96 - From() * 64) / (To() - From());
            return new(X() * 64 + (edge is 0 or 2 ? along : 0), Y() * 64 + (edge is 0 or 2 ? 0 : along));
        }
        void Link(int from, int to, int x, int y, int a, int b, int c, int d) =>
            edges.Add(EdgePoint(from, x, y, a, b, c, d), EdgePoint(to, x, y, a, b, c, d));
        for (int y = 0; y <= dims; y++)
        {
            for (int x = 0; x <= dims; x++)
            {
                int a = Adj(x, y), b = Adj(x + 1, y), c = Adj(x + 1, y + 1), d = Adj(x, y + 1);
                // Bits a=1, b=2, c=4, d=8 mark samples of at least 2; cases 0 and 15 add nothing,
                // and in the saddle cases 5 and 10 a four-sample sum of at least 6 joins the two
                // inked corners through the middle.
                switch ((a >= 2 ? 1 : 0) | (b >= 2 ? 2 : 0) | (c >= 2 ? 4 : 0) | (d >= 2 ? 8 : 0))
                {
                    case 1: Link(0, 3, x, y, a, b, c, d); break;
                    case 2: Link(1, 0, x, y, a, b, c, d); break;
                    case 3: Link(1, 3, x, y, a, b, c, d); break;
                    case 4: Link(2, 1, x, y, a, b, c, d); break;
                    case 5 when a + b + c + d >= 6: Link(0, 1, x, y, a, b, c, d); Link(2, 3, x, y, a, b, c, d); break;
                    case 5: Link(0, 3, x, y, a, b, c, d); Link(2, 1, x, y, a, b, c, d); break;
                    case 6: Link(2, 0, x, y, a, b, c, d); break;
                    case 7: Link(2, 3, x, y, a, b, c, d); break;
                    case 8: Link(3, 2, x, y, a, b, c, d); break;
                    case 9: Link(0, 2, x, y, a, b, c, d); break;
                    case 10 when a + b + c + d >= 6: Link(3, 0, x, y, a, b, c, d); Link(1, 2, x, y, a, b, c, d); break;
                    case 10: Link(1, 0, x, y, a, b, c, d); Link(3, 2, x, y, a, b, c, d); break;
                    case 11: Link(1, 2, x, y, a, b, c, d); break;
                    case 12: Link(3, 1, x, y, a, b, c, d); break;
                    case 13: Link(0, 1, x, y, a, b, c, d); break;
                    case 14: Link(3, 0, x, y, a, b, c, d); break;
                }
            }
        }
        // Subtracts the left shift in 64ths and flips y by subtracting it from 1216.
        Point ToPlayCoordinates(Point p) => new(p.X - shift * 64, 1216 - p.Y);
        var contours = new List<List<Point>>();
        // Follows and removes edges from any remaining start until it returns; a missing successor
        // throws, and loops of fewer than three points are dropped.
        while (edges.Count > 0)
        {
            var start = edges.First().Key;
            var at = start;
            var contour = new List<Point>();
            do
            {
                contour.Add(ToPlayCoordinates(at));
                if (!edges.Remove(at, out var next))
                {
                    throw new InvalidDataException("Open game font contour.");
                }
                at = next;
            } while (at != start);
            if (contour.Count >= 3)
            {
                contours.Add(contour);
            }
        }
        return contours;
    }
}
