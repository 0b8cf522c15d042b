using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

/// <summary>
/// DeveloperOptionsTests.Run holds the checks; this class only supplies the assertion.
/// </summary>
public sealed class DeveloperOptionsCheck
{
    // The first commit's own check of the developer recordings, with xunit's assertion.
    [Fact]
    public void DeveloperRecordingsPersistAndMapToTheGameSwitches() => DeveloperOptionsTests.Run(Assert.True);
}
