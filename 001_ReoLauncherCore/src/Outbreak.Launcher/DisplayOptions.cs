namespace Outbreak.Launcher;

/// <summary>A selectable internal render size.</summary>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
public record OutputSize(int Width, int Height)
{
    /// <summary>Friendly name for common output sizes, otherwise the dimensions.</summary>
    public string Name => (Width, Height) switch
    {
        (512, 448) => "Native (512 × 448)",
        (1280, 720) => "HD (1280 × 720)",
        (1920, 1080) => "FHD (1920 × 1080)",
        (2560, 1440) => "QHD / 2K (2560 × 1440)",
        (3840, 2160) => "4K (3840 × 2160)",
        _ => $"{Width} × {Height}",
    };

    /// <summary>
    /// Replaces the record's generated ToString, which would print the type and its members, so
    /// that anything displaying an OutputSize by its string form shows the friendly name instead.
    /// Sizes without a friendly name, such as 1024 × 768, show their dimensions. Equality is still
    /// by Width and Height, so two sizes with the same dimensions compare equal whatever their
    /// index in Sizes.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>UI-agnostic display choices.</summary>
public static class DisplayOptions
{
    /// <summary>Internal render sizes.</summary>
    public static readonly OutputSize[] Sizes =
    [
        new(1024, 768),
        new(1280, 960),
        new(1600, 1200),
        new(1280, 720),
        new(1920, 1080),
        new(2560, 1440),
        new(3840, 2160),
        new(512, 448),
    ];

    /// <summary>Sizes in menu order: native first, then 16:9, then the larger 4:3 sizes.</summary>
    public static readonly OutputSize[] MenuSizes =
    [
        Sizes[7],
        Sizes[3],
        Sizes[4], Sizes[5], Sizes[6],
        Sizes[0], Sizes[1], Sizes[2],
    ];

    /// <summary>Internal resolution scale multipliers.</summary>
    public static readonly int[] InternalScales = [1, 2, 4];

    /// <summary>Window-fit strategies.</summary>
    public static readonly string[] Fits = ["fit", "center", "stretch", "fill"];

    /// <summary>Aspect ratio names.</summary>
    public static readonly string[] Aspects = ["4:3", "16:9", "21:9", "32:9"];

    /// <summary>Friendly name for a fit strategy; anything unknown is "Fit".</summary>
    public static string FitName(string fit) => fit switch
    {
        "center" => "Centered",
        "stretch" => "Stretched",
        "fill" => "Fill",
        _ => "Fit",
    };

    /// <summary>The size at <paramref name="index"/>, clamped to the range.</summary>
    public static OutputSize Size(int index) => Sizes[Math.Clamp(index, 0, Sizes.Length - 1)];

    /// <summary>Selectable aspect choices: 4:3, then each wider ratio, <c>right</c> before <c>left</c>.</summary>
    public static readonly (string Aspect, bool Right)[] AspectChoices =
    [
        ("4:3", false),
        ("16:9", true),
        ("16:9", false),
        ("21:9", true),
        ("21:9", false),
        ("32:9", true),
        ("32:9", false),
    ];
}
