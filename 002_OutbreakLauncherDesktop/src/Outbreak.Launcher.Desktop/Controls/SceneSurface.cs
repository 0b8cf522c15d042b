/*
 * Describes a surface's paint: a color, an optional image, and glare and back flags that default
 * to false.
 */
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;

namespace Outbreak.Launcher.Desktop.Controls;

internal sealed record SceneSurface(
    Color Color,
    IImage? Image = null,
    bool Glare = false,
    bool Back = false);
