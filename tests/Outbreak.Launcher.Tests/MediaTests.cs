/*
 * Checks that GPU movie decoding follows an explicit choice and, without one, whether the card is
 * verified. Also checks that a saved audio output missing from the current devices is still
 * listed, marked unavailable, after a "System default" entry with an empty id.
 */
using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

public sealed class MediaTests
{
    [Theory]
    [InlineData(true, true, null, true)]
    [InlineData(false, true, null, false)]
    [InlineData(false, true, true, true)]
    [InlineData(true, true, false, false)]
    public void GpuMoviesFollowAnExplicitChoiceElseAVerifiedCard(bool verified, bool enabled, bool? choice, bool gpu) =>
        Assert.Equal(gpu, new MovieDecoderChoice(verified, "", "").UseGpu(enabled, choice));

    [Fact]
    public void SavedAudioOutputStaysChoosableWhileDisconnected()
    {
        var choices = AudioOutputs.Choices([new("{0.0.0.00000000}.{a}", "Speakers")], "{0.0.0.00000000}.{b}", "Headphones");
        Assert.Equal([("", "System default", true), ("{0.0.0.00000000}.{a}", "Speakers", true), ("{0.0.0.00000000}.{b}", "Headphones", false)],
            choices.Select(output => (output.Id, output.Name, output.Available)));
    }
}
