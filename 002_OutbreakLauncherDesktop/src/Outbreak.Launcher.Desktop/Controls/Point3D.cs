/*
 * Holds an immutable 3D point in doubles, with a float Vector3 view for numeric math.
 */
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using System.Numerics;
using System.Reflection.Emit;

namespace Outbreak.Launcher.Desktop.Controls;

internal readonly record struct Point3D(double X, double Y, double Z)
{
    /// <summary>
    /// Each coordinate is narrowed to float, so precision is lost.
    /// </summary>
    internal Vector3 Vector => new((float)X, (float)Y, (float)Z);
}
