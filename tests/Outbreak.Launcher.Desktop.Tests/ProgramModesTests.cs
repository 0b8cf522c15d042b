namespace Outbreak.Launcher.Desktop.Tests;

public sealed class ProgramModesTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("outbreak-modes-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    string Made(string name, string text)
    {
        var file = Path.Combine(folder, name);
        File.WriteAllText(file, text);
        return file;
    }

    [Fact]
    public void OfflineModesAnswerWithTheirExitCodes()
    {
        Made("incident.json", """{"Id":"min","Process":{"Game":"file1"},"Trigger":"manual","Records":[],"Health":[]}""");
        Assert.Equal(0, Program.Main(["--analyze-slowdown", folder]));
        Assert.True(File.Exists(Path.Combine(folder, "findings.json")));
        Assert.Equal(1, Program.Main(["--analyze-slowdown-trace", folder]));
        Assert.Equal(0, Program.Main(["--display-check"]));
        // Live monitoring and update installation are Windows-only by design.
        Assert.Equal(1, Program.Main(["--slowdown-monitor", Made("plan.json", "{}")]));
        Assert.Contains("Live monitoring currently requires Windows.", File.ReadAllText(Path.Combine(folder, "status.json")));
        Assert.Equal(1, Program.Main(["--apply-update", Path.Combine(folder, "plan.json")]));
        Assert.Equal(1, Program.Main(["--update-worker-check", folder, "probe.exe"]));
    }

    [Fact]
    public void AnalysisOfAMissingFolderFails() =>
        Assert.Equal(1, Program.Main(["--analyze-slowdown", Path.Combine(folder, "missing")]));
}
