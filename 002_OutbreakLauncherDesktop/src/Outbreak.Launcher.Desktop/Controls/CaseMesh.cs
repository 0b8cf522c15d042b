/*
 * Groups a mesh's vertex positions, texture coordinates, indices, surface and specular flag.
 */
using Avalonia;

namespace Outbreak.Launcher.Desktop.Controls;

internal sealed record CaseMesh(
    Point3D[] Positions,
    Point[] Uv,
    int[] Indices,
    SceneSurface Surface,
    bool Specular);
