/*
 * Loads preview animation clips from game data and samples them per joint. A bank is fetched from
 * a zip-based .pak through its assets.json index or read straight from a NETBIO00.DAT file, then
 * checked against a fixed SHA-256 for the game. The bank is parsed into per-bone keyframe tracks.
 * Decode builds a looping 120-frame idle over bones 0–21. DecodeHandgun builds a 10-frame pose
 * over bones 10–21 and 28–35 and keeps the idle to supply bones 0–9. Apply samples a joint's
 * tracks with Hermite interpolation and writes the results into the caller's transform.
 */
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Outbreak.Launcher;

internal sealed class GamePreviewAnimation {
  /// <summary>
  /// 3 &lt;&lt; 20 is 3,145,728 bytes, the size cap on every bank whether it comes from a pack
  /// member or a raw file range.
  /// </summary>
  private const int MaxBytes = 3 << 20;
  internal const int Frames = 120;
  internal const float FramesPerSecond = 30;
  /// <summary>
  /// Indexed by bone over 36 slots; an empty array means the bone has no animation and Apply leaves
  /// its transform untouched.
  /// </summary>
  private readonly Track[][] tracks;
  /// <summary>
  /// Set only for handgun clips; Apply hands joints 0–9 to this idle instead of using this clip's
  /// own slots.
  /// </summary>
  private readonly GamePreviewAnimation? lowerIdle;
  /// <summary>
  /// 120 frames at 30 fps gives 4 seconds.
  /// </summary>
  internal double Duration => Frames / FramesPerSecond;
  internal bool IsExtractedOriginal => true;
  internal bool HasHandgunStance => lowerIdle is not null;
  internal string Source { get; }
  /// <summary>
  /// For a handgun clip, the idle's first 10 bones are added because Apply plays those joints from
  /// the idle.
  /// </summary>
  internal int TrackCount => tracks.Sum(t => t.Length) + (lowerIdle?.tracks.Take(10).Sum(t => t.Length) ?? 0);
  internal int BoneCount => tracks.Count(t => t.Length > 0) + (lowerIdle?.tracks.Take(10).Count(t => t.Length > 0) ?? 0);
  private GamePreviewAnimation(Track[][] tracks, string source, GamePreviewAnimation? lowerIdle = null) {
    this.tracks = tracks;
    Source = source;
    this.lowerIdle = lowerIdle;
  }
  private static void Require(bool okay, string message) {
    if (!okay) throw new InvalidDataException(message);
  }
  /// <summary>
  /// Checking the 4-byte window first turns a bad offset into InvalidDataException, the only error
  /// type the parser raises.
  /// </summary>
  private static int I(byte[] b, int at) {
    Require(at >= 0 && at <= b.Length - 4, "Truncated original idle animation.");
    return BitConverter.ToInt32(b, at);
  }
  /// <summary>
  /// Rejects NaN and infinity so no nonfinite value reaches a key or a header check.
  /// </summary>
  private static float F(byte[] b, int at) {
    float v = BitConverter.Int32BitsToSingle(I(b, at));
    Require(float.IsFinite(v), "Nonfinite original animation key.");
    return v;
  }
  internal readonly record struct Key(float Value, float Frame, float OutTangent, float InTangent);
  internal sealed record Track(int Axis, Key[] Keys) {
    /// <summary>
    /// Precondition: Keys is non-empty, which ParseChannel enforces with keyCount &gt; 0. Frames
    /// before the first key or after the last one clamp to that key's value.
    /// </summary>
    internal float Evaluate(float frame) {
      if (frame <= Keys[0].Frame) return Keys[0].Value;
      for (int i = 1; i < Keys.Length; ++i) {
        Key next = Keys[i];
        if (frame <= next.Frame) {
          Key prior = Keys[i - 1];
          float span = next.Frame - prior.Frame;
          // Returns the next value instead of dividing by zero when two keys share a frame.
          if (span <= 0) return next.Value;
          float t = (frame - prior.Frame) / span, t2 = t * t, t3 = t2 * t;
          // This is cubic Hermite with tangents scaled by the span. Example: keys (frame 0, value
          // 0) and (frame 10, value 1) with zero tangents, sampled at frame 5, give t = 0.5 and a
          // result of 0.5·0 + 0.5·1 = 0.5.
          return (2 * t3 - 3 * t2 + 1) * prior.Value + (t3 - 2 * t2 + t) * span * prior.OutTangent + (-2 * t3 + 3 * t2) * next.Value + (t3 - t2) * span * next.InTangent;
        }
      }
      return Keys[^1].Value;
    }
  }
  /// <summary>
  /// Packed keys are four Int16 fields in 8 bytes; unpacked keys are four finite floats in 16
  /// bytes.
  /// </summary>
  internal static Key DecodeKey(byte[] bytes, int position, bool packed, int axis) {
    Require(position >= 0 && position <= bytes.Length - (packed ? 8 : 16), "Truncated original animation key.");
    float Read(int n) => packed ? BitConverter.ToInt16(bytes, position + n * 2) : F(bytes, position + n * 4);
    // Packed rotation axes (8, 16, 32) map 16384 units to a full turn, so 4096 becomes π/2
    // radians. Other packed axes divide by 16, so 16 becomes 1.0. Unpacked values are not scaled.
    float scale = packed ? axis is 8 or 16 or 32 ? MathF.Tau / 16384 : 1f / 16 : 1f;
    // Field 2 is stored as the in-tangent and field 3 as the out-tangent. The frame field is never
    // scaled.
    return new(Read(0) * scale, Read(1), Read(3) * scale, Read(2) * scale);
  }
  internal static GamePreviewAnimation? ReadFromSource(string source, string game) {
    byte[]? bytes = ReadBank(source, game, game == "file2" ? 873 : 1047);
    return bytes is null ? null : Decode(bytes, game, source);
  }
  internal static GamePreviewAnimation? ReadHandgunFromSource(string source, string game, GamePreviewAnimation idle) {
    byte[]? bytes = ReadBank(source, game, game == "file2" ? 867 : 958);
    return bytes is null ? null : DecodeHandgun(bytes, game, idle, source);
  }
  private static byte[]? ReadBank(string source, string game, int index) {
    // Returns null, rather than throwing, for an unknown game or a missing file; malformed content
    // still throws.
    if ((game is not "file1" and not "file2") || !File.Exists(source)) return null;
    byte[]? bytes = null;
    // In the pack path, null also comes back when assets.json is absent or no index entry matches
    // the bank's virtual path.
    if (Path.GetExtension(source).Equals(".pak", StringComparison.OrdinalIgnoreCase)) {
      using ZipArchive archive = ZipFile.OpenRead(source);
      Require(archive.Entries.Count <= 100000, "Too many animation pack members.");
      ZipArchiveEntry? indexEntry = archive.GetEntry("assets.json");
      if (indexEntry is null) return null;
      Require(indexEntry.Length <= 32 << 20, "Oversized animation asset index.");
      using Stream indexStream = indexEntry.Open();
      using JsonDocument metadata = JsonDocument.Parse(indexStream);
      JsonElement assets = metadata.RootElement;
      // The pack must declare the same game string that was requested, so a pack for the other
      // game is rejected rather than searched.
      Require(assets.ValueKind == JsonValueKind.Object && assets.TryGetProperty("game", out JsonElement identity) && identity.ValueKind == JsonValueKind.String && identity.GetString() == game && assets.TryGetProperty("entries", out JsonElement indexEntries) && indexEntries.ValueKind == JsonValueKind.Array && indexEntries.GetArrayLength() <= 100000, "Invalid animation pack identity.");
      foreach (JsonElement item in assets.GetProperty("entries").EnumerateArray()) {
        Require(item.ValueKind == JsonValueKind.Object, "Invalid animation asset index entry.");
        if (item.TryGetProperty("path", out JsonElement virtualPath) && virtualPath.ValueKind == JsonValueKind.String && virtualPath.GetString() == $"NETBIO00.DAT/0/{index}") {
          Require(item.TryGetProperty("file", out JsonElement memberText) && memberText.ValueKind == JsonValueKind.String, "Missing animation member.");
          string member = memberText.GetString() ?? "";
          // Rejects backslashes, leading slashes and empty, "." or ".." segments, so only plain
          // relative member names are looked up.
          Require(member.Length < 512 && !member.Contains('\\') && !member.StartsWith('/') && member.Split('/').All(p => p is not ("" or "." or "..")), "Unsafe animation member.");
          ZipArchiveEntry entry = archive.GetEntry(member) ?? throw new InvalidDataException("Missing original animation bank.");
          Require(entry.Length > 0 && entry.Length <= MaxBytes, "Oversized original animation bank.");
          using Stream stream = entry.Open();
          // The cast is in range because the length was just capped at MaxBytes.
          bytes = new byte[(int)entry.Length];
          stream.ReadExactly(bytes);
          break;
        }
      }
    }
    // Uses the same bank index as the pack path, reached by looking up two nested entries in the
    // file.
    if (Path.GetFileName(source).Equals("NETBIO00.DAT", StringComparison.OrdinalIgnoreCase)) {
      using FileStream file = File.OpenRead(source);
      BackgroundVideos.Range top = BackgroundVideos.Entry(file, new(0, file.Length));
      BackgroundVideos.Range bank = BackgroundVideos.Entry(file, top, index);
      Require(bank.Length > 0 && bank.Length <= MaxBytes, "Oversized original animation bank.");
      file.Position = bank.Offset;
      bytes = new byte[(int)bank.Length];
      file.ReadExactly(bytes);
    }
    return bytes;
  }
  internal static GamePreviewAnimation Decode(byte[] b, string game, string source = "owned animation bank") {
    string expectedHash = game switch { "file1" => "04b63daf655738204ac61acbb28cff3e952f0ac1c322ffe49ebd2ccbc4181855", "file2" => "301097f92da1e0dca8612f349d6d72203762e6881784729d9fcb93893dd89116", _ => "" };
    // An unknown game has no expected hash and is rejected here, so only the two exact known banks
    // are parsed.
    Require(b.Length > 0 && b.Length <= MaxBytes && expectedHash.Length != 0 && Convert.ToHexString(SHA256.HashData(b)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase), "Unsupported original Kevin animation bank.");
    Require(I(b, 0) == 0 && I(b, 4) == 5 && I(b, 16) == 200, "Invalid original player animation table.");
    int table = I(b, 20);
    // The lower bound keeps the table past the fixed header; the upper bound leaves room behind it
    // for data.
    Require(table >= 168 && table <= b.Length - 800, "Invalid original animation pointer table.");
    // All 36 slots start empty so that bones no channel fills stay inert in Apply.
    Track[][] decoded = Enumerable.Range(0, 36).Select(_ => Array.Empty<Track>()).ToArray();
    int[] starts = [0, 1];
    // Channel 0 fills bones 0–9 and channel 1 fills bones 10–21, both spanning 120 frames.
    foreach (int ci in starts) ParseChannel(b, I(b, table + ci * 4), ci == 0 ? 0 : 10, ci == 0 ? 10 : 12, Frames, decoded);
    return new(decoded, source);
  }
  internal static GamePreviewAnimation DecodeHandgun(byte[] b, string game, GamePreviewAnimation idle, string source = "owned handgun motion bank") {
    string expectedHash = game switch { "file1" => "0fcc915bfb353ca8d0a3e3fbac96fe23bc4609deaf45d1029b1d5d8d933036e8", "file2" => "cb9a9457b3277fb1a2f3b7fb67638c36d9507439dba122e951f281bfaff56286", _ => "" };
    Require(b.Length > 0 && b.Length <= MaxBytes && expectedHash.Length != 0 && Convert.ToHexString(SHA256.HashData(b)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase), "Unsupported original handgun motion bank.");
    Require(I(b, 0) == 0 && I(b, 4) == 5 && I(b, 40) == 500, "Invalid original handgun motion table.");
    int table = I(b, 44);
    Require(table >= 328 && table <= b.Length - 2000, "Invalid handgun motion pointer table.");
    // Pointer slots 0 and 2 must be −1 (absent); only slots 1, 3 and 4 hold channels.
    Require(I(b, table) == -1 && I(b, table + 8) == -1, "Unexpected handgun motion channel layout.");
    Track[][] decoded = Enumerable.Range(0, 36).Select(_ => Array.Empty<Track>()).ToArray();
    // These three channels fill bones 10–21, 28–31 and 32–35, each spanning 10 frames.
    ParseChannel(b, I(b, table + 4), 10, 12, 10, decoded);
    ParseChannel(b, I(b, table + 12), 28, 4, 10, decoded);
    ParseChannel(b, I(b, table + 16), 32, 4, 10, decoded);
    // Passing the idle makes Apply take joints 0–9 from it.
    return new(decoded, source, idle);
  }
  /// <summary>
  /// Walks a container of bone blocks, each made of track blocks, and checks every declared byte
  /// length against the data actually consumed.
  /// </summary>
  private static void ParseChannel(byte[] b, int at, int first, int boneCount, int frames, Track[][] decoded) {
    int count = I(b, at + 4), length = I(b, at + 8);
    // The declared bone count must equal the caller's expected count, and the whole container must
    // lie inside the bank.
    Require(I(b, at) == ~0x7FFFFFFD && count == boneCount && length >= 20 && at >= 0 && at <= b.Length - length, "Invalid original idle container.");
    int end = at + length;
    // Only clips whose loop fields are both zero are accepted.
    Require(I(b, at + 12) == 0 && F(b, at + 16) == 0, "Unsupported original idle loop metadata.");
    at += 20;
    for (int bone = 0; bone < count; ++bone) {
      int boneHeader = I(b, at), trackCount = I(b, at + 4), byteCount = I(b, at + 8);
      // The low 9 bits of the bone header may vary; the rest must match a fixed marker. A bone
      // holds at most 9 tracks, one per axis.
      Require((boneHeader & ~511) == ~0x7FFFFFFF && trackCount is >= 0 and <= 9 && byteCount >= 12 && at <= end - byteCount, "Invalid original idle bone tracks.");
      int boneEnd = at + byteCount;
      at += 12;
      List<Track> tracks = [];
      var seen = new HashSet<int>();
      for (int i = 0; i < trackCount; ++i) {
        int trackHeader = I(b, at), keyCount = I(b, at + 4), trackBytes = I(b, at + 8);
        int axis = trackHeader & 511;
        // The axis must be exactly one of the nine single bits and unique within the bone.
        Require(axis is 1 or 2 or 4 or 8 or 16 or 32 or 64 or 128 or 256 && seen.Add(axis) && keyCount > 0 && keyCount <= 1024 && trackBytes >= 12 && at <= boneEnd - trackBytes, "Invalid original idle channel.");
        bool integer = (trackHeader & ~0xFFFF) == ~0x7FEDFFFF, packed = (trackHeader & ~0xFFFF) == ~0x7FDDFFFF;
        Require(integer || packed, "Unsupported original idle key encoding.");
        // The declared size must match exactly; for example, 3 eight-byte keys need 12 + 24 = 36
        // bytes.
        Require(trackBytes == 12 + keyCount * (integer ? 8 : 16), "Unsupported original idle key encoding.");
        Key[] keys = new Key[keyCount];
        for (int k = 0; k < keyCount; ++k) {
          int kp = at + 12 + k * (integer ? 8 : 16);
          // Tracks whose marker sets "integer" use the 8-byte Int16 layout; the other marker uses
          // 16-byte floats.
          keys[k] = DecodeKey(b, kp, integer, axis);
          // Strictly increasing frames keep Evaluate's spans positive.
          Require(keys[k].Frame >= 0 && keys[k].Frame <= frames && (k == 0 || keys[k].Frame > keys[k - 1].Frame), "Unordered original idle keys.");
        }
        // Every track must cover the full clip, from frame 0 to the last frame.
        Require(keys[0].Frame == 0 && keys[^1].Frame == frames, "Incomplete original idle time range.");
        tracks.Add(new(axis, keys));
        at += trackBytes;
      }
      // These end checks catch any gap between the declared sizes and the bytes actually read.
      Require(at == boneEnd, "Trailing original idle bone data.");
      decoded[first + bone] = tracks.ToArray();
    }
    Require(at == end, "Trailing original idle clip data.");
  }
  internal void Apply(int joint, double seconds, ref Vector3 translation, ref Quaternion rotation, ref Vector3 scale) {
    // In a handgun clip, joints 0–9 come entirely from the looping idle.
    if (lowerIdle is not null && joint < 10) {
      lowerIdle.Apply(joint, seconds, ref translation, ref rotation, ref scale);
      return;
    }
    // The uint cast sends negative joints to this early return as well.
    if ((uint)joint >= tracks.Length || tracks[joint].Length == 0) return;
    // Nonfinite or negative times count as 0.
    double original = (double.IsFinite(seconds) ? Math.Max(0, seconds) : 0) * FramesPerSecond;
    // The idle wraps, so 5 s gives 150 frames and then 30. The handgun pose holds at its end, so 1
    // s gives 30 frames, clamped to 10.
    float frame = (float)(lowerIdle is null ? original % Frames : Math.Min(10, original));
    Vector3 angles = default;
    // Components without a track keep the caller's values. A rotation is rebuilt only if some
    // angle track exists, and missing angles then count as 0.
    bool rotated = false;
    foreach (Track track in tracks[joint]) {
      float value = track.Evaluate(frame);
      switch (track.Axis) {
        case 1: scale.X = value; break;
        case 2: scale.Y = value; break;
        case 4: scale.Z = value; break;
        case 8: angles.X = value; rotated = true; break;
        case 16: angles.Y = value; rotated = true; break;
        case 32: angles.Z = value; rotated = true; break;
        case 64: translation.X = value; break;
        case 128: translation.Y = value; break;
        case 256: translation.Z = value; break;
      }
    }
    // The engine builds Rx * Ry * Rz, not its pitch-first row-vector equivalent.
    if (rotated) rotation = Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationX(angles.X) * Matrix4x4.CreateRotationY(angles.Y) * Matrix4x4.CreateRotationZ(angles.Z));
  }
}

public sealed record GamePreviewJointPoint(string Name, Vector3 Position, int Depth);
