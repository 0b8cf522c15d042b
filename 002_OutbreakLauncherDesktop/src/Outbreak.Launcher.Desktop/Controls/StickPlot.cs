/*
 * Draws one analog stick as a ring with crosshairs, a filled dead-zone disc and a dot at the
 * stick's position, with a caption naming the stick underneath. Update stores the pad reading, the
 * dead-zone percentage and which stick to show, and Render reads those three fields.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop.Controls;

public sealed class StickPlot : Control
{
    private Pad output = new((ushort)0, 0, 0, 0, 0, 0, 0);
    private int zone;
    private bool right;

    public void Update(Pad mapped, int deadZone, bool rightStick)
    {
        // Returns early when all three inputs equal the stored ones, so repeated polling with
        // unchanged values does not request a redraw.
        if (output == mapped && zone == deadZone && right == rightStick)
            return;
        output = mapped;
        zone = deadZone;
        right = rightStick;
        InvalidateVisual();
    }

    /// <summary>
    /// Divides the raw axis by 32768 to get roughly -1..1 and negates Y because screen Y grows
    /// downward; for example LX 16384 gives X 0.5, and LY 32767 gives Y of about -1, the top of the
    /// ring.
    /// </summary>
    internal Point Position => new((right ? output.RX : output.LX) / 32768.0,
        -(right ? output.RY : output.LY) / 32768.0);

    private static void DrawText(DrawingContext dc, string text, Point center, double size, IBrush brush)
    {
        FormattedText t = new(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(OperatingSystem.IsWindows() ? "Segoe UI" : "Segoe UI, Helvetica Neue, DejaVu Sans",
                FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), size, brush);
        dc.DrawText(t, new Point(center.X - t.Width / 2, center.Y - t.Height / 2));
    }

    public override void Render(DrawingContext dc)
    {
        // Reserve room for the caption inside the control, never beyond it.
        double r = Math.Min(Bounds.Width, Bounds.Height - 22) / 2 - 8;
        // A control too small for a ring makes r small or negative; for example a height of 30
        // gives Math.Min(w, 8) / 2 - 8 = -4, so nothing is drawn.
        if (r < 1)
            return;
        // The ring's top sits 5 px below the control's top, and the caption is centred at r * 2 +
        // 14, which falls inside the 22 px reserved below the ring.
        Point c = new(Bounds.Width / 2, r + 5);
        Pen pen = new(VisualPalette.Brush(Palette.Text, 102));
        dc.DrawEllipse(VisualPalette.Brush(Palette.Background), pen, c, r, r);
        dc.DrawLine(pen, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
        dc.DrawLine(pen, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));
        // The dead-zone disc uses zone as a percentage of the radius; zone 25 with r 50 gives a
        // radius of 12.5.
        dc.DrawEllipse(VisualPalette.Brush(Palette.Accent, 100),
            new Pen(VisualPalette.Brush(Palette.Accent)), c, r * zone / 100, r * zone / 100);
        Point p = Position;
        dc.DrawEllipse(VisualPalette.Brush(Palette.Text), null,
            new Point(c.X + p.X * r, c.Y + p.Y * r), 3, 3);
        DrawText(dc, right ? "Right stick" : "Left stick", new Point(c.X, r * 2 + 14), 11,
            VisualPalette.Brush(Palette.TextMuted));
    }
}
