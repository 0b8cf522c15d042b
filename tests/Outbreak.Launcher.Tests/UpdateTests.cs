/*
 * Tests the launcher's update path: release-tag parsing and ordering, package validation, and a
 * full install from a local release server. The Package helper builds a launcher folder with a
 * manifest of file sizes and hashes; the damage tests change one piece of it and expect the
 * matching IOException message. The install test publishes zipped packages, starts the stub server
 * script with python3, points the updater at it through REO_RELEASE_SERVER, and checks the
 * installed files and tag.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

// Tests that use the storage folder (Settings.Home) or process-wide settings run one at a time.
[CollectionDefinition("Storage", DisableParallelization = true)]
public sealed class StorageCollection;

/// <summary>
/// Joins the Storage collection because the install test sets an environment variable and calls
/// Storage.Configure, both process-wide.
/// </summary>
[Collection("Storage")]
public sealed class UpdateTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("updates-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // A launcher folder as a release package holds it: distribution.json, one program file, package-manifest.json.
    private static string Package(string root, string version, string? tag = null, string program = "program")
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "distribution.json"), JsonSerializer.Serialize(new { schema = 2, version, releaseTag = tag }));
        File.WriteAllText(Path.Combine(root, "Outbreak.Launcher.dll"), program);
        // Each file's length and Updates.Sha hash are taken after it is written, and the manifest
        // is written last so it does not list itself; any later edit to a listed file no longer
        // matches.
        var files = new[] { "distribution.json", "Outbreak.Launcher.dll" }
            .Select(name => new PackageFile(name, new FileInfo(Path.Combine(root, name)).Length, Updates.Sha(Path.Combine(root, name))));
        File.WriteAllText(Path.Combine(root, "package-manifest.json"), JsonSerializer.Serialize(files));
        return root;
    }

    [Theory]
    [InlineData("v1.0.20-rc10", "v1.0.20-rc9", 1)]
    [InlineData("v1.0.20", "v1.0.20-rc2", 1)]
    [InlineData("v1.0.21-rc1", "v1.0.20", 1)]
    [InlineData("v1.0", "1.0.0", 0)]
    public void ReleaseTagsOrderCandidatesBeforeTheirRelease(string a, string b, int order)
    {
        // Both directions are checked so the ordering must be antisymmetric; rc10 above rc9 rules
        // out a textual comparison, and v1.0 equal to 1.0.0 expects the leading v and a missing
        // patch number to make no difference.
        Assert.Equal(order, Math.Sign(Updates.CompareReleaseTags(a, b)));
        Assert.Equal(-order, Math.Sign(Updates.CompareReleaseTags(b, a)));
    }

    [Fact]
    public void ReleaseTagsRefuseOtherText() =>
        Assert.Equal("Invalid release tag: latest", Assert.Throws<IOException>(() => Updates.ReleaseVersion("latest")).Message);

    [Fact]
    public void ValidPackageListsItsFiles()
    {
        var package = Package(Path.Combine(folder, "new"), "1.0.20", "v1.0.20-rc2");
        // Package version 1.0.20 is accepted for tag v1.0.20-rc2, so the candidate suffix is not
        // part of the version match.
        var files = Updates.Validate(package, Updates.ReleaseVersion("v1.0.20-rc2"), "v1.0.20-rc2");
        Assert.Equal(["distribution.json", "Outbreak.Launcher.dll"], files.Select(file => file.Path));
        Assert.True(Updates.PrereleaseChannel(package));
    }

    [Theory]
    [InlineData("damaged", "Update file is missing or damaged: Outbreak.Launcher.dll")]
    [InlineData("escape", "The update contains an invalid path: ../Outbreak.Launcher.dll")]
    [InlineData("version", "The update package is not version 1.0.21.")]
    [InlineData("tag", "The update package is not release v1.0.20.")]
    [InlineData("unlisted", "The update package has no package manifest.")]
    public void DamagedPackagesAreRefused(string damage, string message)
    {
        var package = Package(Path.Combine(folder, "new"), "1.0.20", "v1.0.20-rc2");
        var manifest = Path.Combine(package, "package-manifest.json");
        if (damage == "damaged") File.AppendAllText(Path.Combine(package, "Outbreak.Launcher.dll"), "!");
        // The leading quote limits the replacement to the start of the manifest's path value,
        // making it climb out of the package folder.
        if (damage == "escape") File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"Outbreak.Launcher.dll", "\"../Outbreak.Launcher.dll"));
        if (damage == "unlisted") File.Delete(manifest);
        // The version case asks for 1.0.21 against a 1.0.20 package; the tag case keeps the
        // version but asks for the final release instead of rc2.
        var tag = damage == "version" ? "v1.0.21" : damage == "tag" ? "v1.0.20" : "v1.0.20-rc2";
        var error = Assert.Throws<IOException>(() => Updates.Validate(package, Updates.ReleaseVersion(tag), tag));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task NewestStableReleaseIsInstalledFromTheReleaseServer()
    {
        var root = Package(Path.Combine(folder, "installed"), "1.0.0");
        var releases = Path.Combine(folder, "releases");
        // A newer rc1 release is published beside the stable one, yet the test expects the stable
        // v1.1.0 to replace the untagged 1.0.0.
        foreach (var (tag, version) in new[] { ("v1.1.0", "1.1.0"), ("v1.2.0-rc1", "1.2.0") })
        {
            Directory.CreateDirectory(Path.Combine(releases, tag));
            ZipFile.CreateFromDirectory(Package(Path.Combine(folder, tag), version, tag, "program " + tag), Path.Combine(releases, tag, "package.zip"));
        }
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repository.FullName, "stubs/release/server.py"))) repository = repository.Parent!;
        using var server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(repository.FullName, "stubs/release/server.py"), "serve", releases])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            // Reading the first output line waits for the server to start; its second
            // space-separated word is the port.
            var port = server.StandardOutput.ReadLine()!.Split(' ')[1];
            Environment.SetEnvironmentVariable("REO_RELEASE_SERVER", $"http://127.0.0.1:{port}/");
            Storage.Configure(root, Path.Combine(folder, "home"));
            Assert.Equal("v1.1.0", await ReoUpdater.CheckAndInstall(root, false, null, CancellationToken.None));
            Assert.Equal("program v1.1.0", File.ReadAllText(Path.Combine(root, "Outbreak.Launcher.dll")));
            Assert.Equal("v1.1.0", Updates.InstalledReleaseTag(root));
            // After v1.1.0 is installed, a second check installs nothing and returns null.
            Assert.Null(await ReoUpdater.CheckAndInstall(root, false, null, CancellationToken.None));
        }
        finally
        {
            // Clearing the variable keeps the server address from reaching later tests.
            Environment.SetEnvironmentVariable("REO_RELEASE_SERVER", null);
            server.Kill();
        }
    }
}
