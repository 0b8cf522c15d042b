/*
 * Checks local build helpers. Inside resolves a relative path under the build-kit folder and
 * refuses one that passes through a symbolic link. CompilerDownload.Run produces an archive of
 * known length and SHA-256, first from a local copy, then with the destination already filled,
 * then from a server whose first request stalls. StallsOnce is that server, so no network is used.
 */
using System.Net;
using System.Security.Cryptography;

namespace Outbreak.Launcher.Tests;

public sealed class LocalBuildTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("build-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void BuildPathsRefuseLinkedFolders()
    {
        Directory.CreateDirectory(Path.Combine(folder, "kit", "tools"));
        // "linked" is a symbolic link to the real tools folder, so both paths name the same file.
        Directory.CreateSymbolicLink(Path.Combine(folder, "kit", "linked"), Path.Combine(folder, "kit", "tools"));
        Assert.Equal(Path.Combine(folder, "kit", "tools", "cl.exe"), LocalGameBuild.Inside(Path.Combine(folder, "kit"), "tools/cl.exe"));
        var error = Assert.Throws<IOException>(() => LocalGameBuild.Inside(Path.Combine(folder, "kit"), "linked/cl.exe"));
        Assert.StartsWith("Build-kit paths must not traverse symbolic links or junctions", error.Message);
    }

    [Fact]
    public async Task CompilerArchiveComesFromALocalCopyAnEarlierDownloadOrAStalledServerRetried()
    {
        byte[] archive = RandomNumberGenerator.GetBytes(100_000);
        string sha = Convert.ToHexString(SHA256.HashData(archive)), local = Path.Combine(folder, "local.zip"), destination = Path.Combine(folder, "tools.zip.part");
        File.WriteAllBytes(local, archive);
        // A 200 ms timeout keeps the stalled first request short.
        var options = new CompilerDownloadOptions(TimeSpan.FromMilliseconds(200), 1);
        using var server = new HttpClient(new StallsOnce(archive));

        // The local copy is passed, so the destination is filled from local.zip.
        await CompilerDownload.Run(server, new("http://127.0.0.1/tools.zip"), destination, archive.Length, sha, options, null, default, local);
        Assert.Equal(archive, File.ReadAllBytes(destination));
        // No local copy this time; the destination already holds bytes of the right length and
        // hash.
        await CompilerDownload.Run(server, new("http://127.0.0.1/tools.zip"), destination, archive.Length, sha, options, null, default);
        Assert.Equal(archive, File.ReadAllBytes(destination));

        // With the destination gone, only the server is left. Its first request stalls, so success
        // here needs a retry.
        File.Delete(destination);
        await CompilerDownload.Run(server, new("http://127.0.0.1/tools.zip"), destination, archive.Length, sha, options, null, default);
        Assert.Equal(archive, File.ReadAllBytes(destination));
    }

    // The compiler server: the first request stalls past the idle timeout, later ones send the archive.
    private sealed class StallsOnce(byte[] archive) : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests, so only the first one stalls.
        /// </summary>
        private int requests;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Waits until the client cancels, which happens when its idle timeout fires.
            if (requests++ == 0) await Task.Delay(Timeout.Infinite, cancel);
            return new(HttpStatusCode.OK) { Content = new ByteArrayContent(archive) };
        }
    }
}
