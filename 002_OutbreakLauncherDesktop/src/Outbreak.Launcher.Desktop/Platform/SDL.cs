namespace Outbreak.Launcher.Desktop;

/// <summary>SDL's game-controller names as the binding tables store them.</summary>
internal static class SDL
{
    /// <summary>
    /// Holds only the button value that the binding tables treat as unbound.
    /// </summary>
    internal static class GameControllerButton
    {
        // An empty binding: what the Clear button writes.
        internal const int Invalid = 0;
    }
}
