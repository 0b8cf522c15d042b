/*
 * Holds a mutable 2D vector that Normalize rescales in place.
 */
using System;
using Avalonia.Animation;
using Avalonia.Media.Transformation;
using Avalonia.Metadata;

namespace Outbreak.Launcher.Desktop.Controls;

internal struct UnitVector(double x, double y)
{
    internal double X = x;
    internal double Y = y;

    internal void Normalize()
    {
        var length = Math.Sqrt(X * X + Y * Y);
        // A zero-length vector is left as is, which avoids dividing by zero; (3,4) has length 5
        // and becomes (0.6,0.8).
        if (length > 0)
        {
            X /= length;
            Y /= length;
        }
    }

    /// <summary>
    /// The sum is not normalized, so call Normalize when a unit result is needed.
    /// </summary>
    public static UnitVector operator +(UnitVector a, UnitVector b)
    {
        return new(a.X + b.X, a.Y + b.Y);
    }
}
