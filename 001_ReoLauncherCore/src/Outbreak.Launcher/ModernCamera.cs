using System;
using System.Collections.Generic;
namespace Outbreak.Launcher;

/// <summary>Modern camera options (opt-in, default OFF). The UI sends only these knobs;
/// the values are clamped and turned into game environment settings.</summary>
public sealed class ModernCameraOptions
{
  /// <summary>
  /// The UI sends all of these knobs; Clamped() normalizes them before they are used.
  /// </summary>
  public Boolean Enabled { get; set; } = false;
  public Boolean MouseLook { get; set; } = true;
  /// <summary>
  /// Clamped() turns any value other than "first" into "third".
  /// </summary>
  public String View { get; set; } = "third"; // third | first
  /// <summary>
  /// Clamped() keeps both speed percentages within 10..400.
  /// </summary>
  public Int32 MouseSensitivity { get; set; } = 100; // percent
  public Int32 StickSpeed { get; set; } = 100; // percent
  // true = pitch inverted; false = natural.
  public Boolean InvertY { get; set; } = false;
  /// <summary>
  /// Clamped() keeps this within 60..600.
  /// </summary>
  public Int32 Distance { get; set; } = 170; // how far back the camera sits.
  /// <summary>
  /// Clamped() takes the magnitude, capped at 120, and a negative value forces the left side even
  /// when ShoulderSide says right. For example, -200 becomes 120 on the left.
  /// </summary>
  public Int32 Shoulder { get; set; } = 45; // shoulder offset; a negative value means the left side.
  public String ShoulderSide { get; set; } = "right"; // right | left
  public Boolean Crosshair { get; set; } = true;

  /// <summary>A copy with every value brought into its supported range.</summary>
  public ModernCameraOptions Clamped() => new ModernCameraOptions
  {
    Enabled = Enabled,
    MouseLook = MouseLook,
    View = View == "first" ? "first" : "third",
    MouseSensitivity = Math.Clamp(MouseSensitivity, 10, 400),
    StickSpeed = Math.Clamp(StickSpeed, 10, 400),
    InvertY = InvertY,
    Distance = Math.Clamp(Distance, 60, 600),
    Shoulder = Math.Clamp(Math.Abs(Shoulder), 0, 120),
    ShoulderSide = ShoulderSide == "left" || Shoulder < 0 ? "left" : "right",
    Crosshair = Crosshair,
  };
}

/// <summary>Driver for the modern camera (see ModernCameraOptions).</summary>
public static class ModernCamera
{
  public const String BuildMarker = "REO_CAMERA_MOD";
  private static readonly Dictionary<string, (long Len, DateTime Mtime, bool Supported)> supportCache = new();

  /// <summary>Game env for the camera mod; empty when the camera is disabled.</summary>
  public static IReadOnlyDictionary<string, string> Environment(ModernCameraOptions options)
  {
    // Clamp first so that out-of-range UI values never reach the game.
    ModernCameraOptions o = options.Clamped();
    // Disabled means no camera variables at all, so the game keeps its own camera.
    if (!o.Enabled) return new Dictionary<string, string>();
    // percent -> game units.
    double m = 0.06 * o.MouseSensitivity / 100.0, s = o.StickSpeed / 100.0;
    // Mouse sensitivity 150% gives mouse_sens 0.09. Stick speed 200% gives yaw_speed 8 and
    // pitch_speed 6. With the left side, a shoulder of 45 is sent as side=-45.
    bool left = o.ShoulderSide == "left";
    return new Dictionary<string, string>
    {
      ["REO_NATIVE_ROOM_CAMERA"] = "1",
      [BuildMarker] = "tps",
      ["REO_CAMERA_MOUSE"] = o.MouseLook ? "1" : "0",
      ["REO_CAMERA_VIEW"] = o.View,
      ["REO_CAMERA_TPS"] = $"distance={o.Distance},side={(left ? -o.Shoulder : o.Shoulder)},"
        + $"mouse_sens={F(m)},yaw_speed={F(4.0 * s)},pitch_speed={F(3.0 * s)},"
        + $"invert_y={(o.InvertY ? 1 : 0)},crosshair={(o.Crosshair ? 1 : 0)},r3=0"
        + (left ? ",aim_side=-50" : ""),
    };
  }
  /// <summary>Whether the game executable carries the camera mod (cached per file size and time).</summary>
  public static bool Supported(string image)
  {
    var info = new FileInfo(image);
    if (!info.Exists) return false;
    // The lock is not held while HasMarker scans the file, so a slow scan blocks no other caller.
    // Two callers may scan at once, and the last write wins.
    lock (supportCache)
      if (supportCache.TryGetValue(info.FullName, out var known) && known.Len == info.Length && known.Mtime == info.LastWriteTimeUtc) return known.Supported;
    bool supported = GameSession.HasMarker(info.FullName, BuildMarker);
    lock (supportCache) supportCache[info.FullName] = (info.Length, info.LastWriteTimeUtc, supported);
    return supported;
  }
  /// <summary>
  /// Invariant culture keeps '.' as the decimal separator on any locale. Up to three decimals are
  /// kept, so 10% sensitivity gives "0.006".
  /// </summary>
  private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Optional intro skip mod data.</summary>
public static class IntroSkip
{
  public static IReadOnlyDictionary<string, string> Environment(string gameId, Boolean enabled)
  {
    if (!enabled) return new Dictionary<string, string>();
    return new Dictionary<string, string>
    {
      ["REO_SKIP_INTRO"] = "1",
    };
  }
}
