using System.Numerics;

namespace Outbreak.Launcher.Desktop.Tests;

public sealed class GraphicsPreviewTests
{
    // A square facing the camera, textured with a single red texel.
    static GamePreviewScene Square()
    {
        Vector3[] corners = [new(-1, -1, 0), new(1, -1, 0), new(1, 1, 0), new(-1, 1, 0)];
        Vector3[] normals = [.. corners.Select(_ => Vector3.UnitZ)];
        Vector3[] posed = new Vector3[4], posedNormals = new Vector3[4];
        var skin = new GamePreviewScene.Skin(corners, normals, posed, posedNormals, [.. corners.Select(_ => new[] { new GamePreviewScene.Influence(0, 1) })]);
        var mesh = new PreviewMesh(posed, posedNormals, [new(0, 0), new(1, 0), new(1, 1), new(0, 1)], [0, 1, 2, 0, 2, 3], 0);
        return new([mesh], [new PreviewTexture(1, 1, [255, 0, 0, 255])],
            [new GamePreviewScene.Bone(-1, Vector3.Zero, Quaternion.Identity, Vector3.One)], [skin], "test square");
    }

    static (int R, int G, int B) Pixel(PreviewFrame frame, int x, int y)
    {
        int at = (y * frame.Width + x) * 4;
        return (frame.Bgra[at + 2], frame.Bgra[at + 1], frame.Bgra[at]);
    }

    static readonly PreviewRenderOptions Options = new(2, false, 1, "off", "4:3", false, "fit", false, 100, 1.0, 1280, 720, false);

    [Fact]
    public void ThePreviewDrawsTheModelAtTheInternalResolutionAndBrightness()
    {
        var renderer = new GameScenePreviewRenderer();
        var frame = renderer.Render(Square(), Options, 0, 160, 90, 0, 0, 1);
        Assert.Equal((160, 90, 1024, 896), (frame.Width, frame.Height, frame.RenderWidth, frame.RenderHeight));
        var lit = Pixel(frame, 80, 45);
        Assert.True(lit.R > 150 && lit.G < 40 && lit.B < 40, $"Centre pixel {lit}");
        var dimmed = Pixel(renderer.Render(Square(), Options with { Brightness = 50 }, 0, 160, 90, 0, 0, 1), 80, 45);
        Assert.InRange(dimmed.R, lit.R * 0.4, lit.R * 0.6);
    }

    // A 4:3 picture in a 16:9 window: fitted it leaves black borders at the sides, stretched it fills the window.
    [Theory]
    [InlineData("fit", true)]
    [InlineData("stretch", false)]
    public void ScreenFitDecidesTheBorders(string fit, bool borders)
    {
        var frame = new GameScenePreviewRenderer().Render(Square(), Options with { ScreenFit = fit }, 0, 160, 90, 0, 0, 1);
        Assert.Equal(borders, Pixel(frame, 3, 45) == (0, 0, 0));
    }
}
