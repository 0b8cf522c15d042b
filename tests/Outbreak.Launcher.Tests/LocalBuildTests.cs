namespace Outbreak.Launcher.Tests;

public sealed class LocalBuildTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("build-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void BuildPathsRefuseLinkedFolders()
    {
        Directory.CreateDirectory(Path.Combine(folder, "kit", "tools"));
        Directory.CreateSymbolicLink(Path.Combine(folder, "kit", "linked"), Path.Combine(folder, "kit", "tools"));
        Assert.Equal(Path.Combine(folder, "kit", "tools", "cl.exe"), LocalGameBuild.Inside(Path.Combine(folder, "kit"), "tools/cl.exe"));
        var error = Assert.Throws<IOException>(() => LocalGameBuild.Inside(Path.Combine(folder, "kit"), "linked/cl.exe"));
        Assert.StartsWith("Build-kit paths must not traverse symbolic links or junctions", error.Message);
    }
}
