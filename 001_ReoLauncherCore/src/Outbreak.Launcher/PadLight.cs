/*
 * An RGB pad light colour, with presets for neutral and the three health levels.
 */
namespace Outbreak.Launcher;

internal readonly record struct PadLight(byte R, byte G, byte B)
{
    public static readonly PadLight Blue = new(0, 0x40, 0xff), Green = new(0, 0xff, 0x20), Yellow = new(0xff, 0xbe, 0), Red = new(0xff, 0, 0);
}
