using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace Outbreak.Launcher;

/// <summary>
/// Every level is clamped to 0..100 when built, so 150 becomes 100 and -5 becomes 0.
/// </summary>
internal readonly record struct AudioLevels(int Master, int Music,
    int Sfx, int Voice, int Ui)
{
    internal static AudioLevels From(Settings settings) => new(
        Math.Clamp(settings.MasterVolume, 0, 100),
        Math.Clamp(settings.MusicVolume, 0, 100),
        Math.Clamp(settings.SfxVolume, 0, 100),
        Math.Clamp(settings.VoiceVolume, 0, 100),
        Math.Clamp(settings.UiVolume, 0, 100));
    /// <summary>
    /// Fixed order Master,Music,Sfx,Voice,Ui, for example "80,60,100,100,50".
    /// </summary>
    internal string LaunchValue => $"{Master},{Music},{Sfx},{Voice},{Ui}";
}

/// <summary>Publishes the launcher's audio mix to the injected DLL.</summary>
internal sealed class AudioMixer : IDisposable
{
    internal const uint Magic = 0x52454F41; // REOA
    /// <summary>
    /// 32 bytes: magic, a uint at 4, sequence at 8, then five ints from 12 to 31.
    /// </summary>
    internal const int Bytes = 32;
    private readonly MemoryMappedFile map;
    private readonly MemoryMappedViewAccessor view;
    private int sequence;

    /// <summary>
    /// A fresh GUID per instance keeps separate mixers from sharing a map name.
    /// </summary>
    internal string MapName { get; } = @"Local\REO-Audio-" + Guid.NewGuid().ToString("N");

    internal AudioMixer()
    {
        map = MemoryMappedFile.CreateNew(MapName, Bytes);
        view = map.CreateViewAccessor(0, Bytes);
        view.Write(0, Magic);
        view.Write(4, (uint)1);
        Publish(new Settings());
    }

    internal void Publish(Settings settings)
    {
        AudioLevels value = AudioLevels.From(settings);
        // Odd: writing. Even: complete frame. The DLL ignores a changing frame.
        view.Write(8, ++sequence);
        // The odd sequence must be visible before any level changes.
        Thread.MemoryBarrier();
        view.Write(12, value.Master); view.Write(16, value.Music);
        view.Write(20, value.Sfx); view.Write(24, value.Voice);
        view.Write(28, value.Ui);
        // Levels must be complete before the even sequence marks the frame readable.
        Thread.MemoryBarrier();
        view.Write(8, ++sequence);
    }

    public void Dispose() { view.Dispose(); map.Dispose(); }
}

/// <summary>Lightweight runtime control channel for optional game text.</summary>
internal sealed class SubtitleControl : IDisposable
{
    internal const uint Magic = 0x53554254; // SUBT
    /// <summary>
    /// 16 bytes: magic, a uint at 4, sequence at 8, flag at 12.
    /// </summary>
    internal const int Bytes = 16;
    private readonly MemoryMappedFile map;
    private readonly MemoryMappedViewAccessor view;
    private int sequence;

    internal string MapName { get; } = @"Local\REO-Subtitles-" + Guid.NewGuid().ToString("N");

    internal SubtitleControl()
    {
        map = MemoryMappedFile.CreateNew(MapName, Bytes);
        view = map.CreateViewAccessor(0, Bytes);
        view.Write(0, Magic);
        view.Write(4, (uint)1);
        // Subtitles start enabled, and the first frame is complete before the name is handed out.
        Publish(true);
    }

    internal void Publish(bool enabled)
    {
        view.Write(8, ++sequence);
        Thread.MemoryBarrier();
        view.Write(12, enabled ? (uint)1 : 0);
        Thread.MemoryBarrier();
        view.Write(8, ++sequence);
    }

    public void Dispose() { view.Dispose(); map.Dispose(); }
}
