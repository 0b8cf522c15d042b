namespace Outbreak.Launcher.Desktop;

internal sealed class GameScenePreviewRenderer
{
    internal PreviewFrame Render(GamePreviewScene scene, PreviewRenderOptions options, double seconds, int width, int height,
        float yaw, float pitch, float zoom) => new(width, height, new byte[width * height * 4], width, height);
}
