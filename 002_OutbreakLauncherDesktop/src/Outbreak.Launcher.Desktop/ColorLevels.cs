/*
 * Holds a brightness as an integer and a gamma as a double, both set only when the object is
 * created.
 */
using Avalonia.Media;
using Avalonia.Threading;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop;

internal sealed class ColorLevels
{
    public int Brightness { get; init; }
    public double Gamma { get; init; }
}
