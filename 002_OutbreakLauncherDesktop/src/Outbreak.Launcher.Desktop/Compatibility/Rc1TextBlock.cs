/*
 * Makes Avalonia text layout follow Win32 GDI metrics. On Windows, Rc1TextBlock asks GdiText for
 * the GDI width of its single-line text and spreads the difference over LetterSpacing. It also
 * swaps laid-out line heights for GDI line heights and shifts rendering with a RenderTransform so
 * the baseline lands where GDI puts it. Off Windows, or when GDI gives no metrics, the laid-out
 * values are kept. GdiText shares one memory device context and static caches of fonts and metrics
 * across all callers. Rc1TextPresenter rounds heights to device pixels.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Skia;
using Avalonia.VisualTree;

namespace Outbreak.Launcher.Desktop.Compatibility;

/// <summary>Widens a thickness by two on the left and right; anything else becomes a horizontal inset of two.</summary>
public sealed class TextInset : IValueConverter
{
	/// <summary>
	/// One shared instance is enough because the converter holds no state.
	/// </summary>
	public static readonly TextInset Converter = new();
	public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
		value is Thickness thickness ? new Thickness(thickness.Left + 2, thickness.Top, thickness.Right + 2, thickness.Bottom) : new Thickness(2, 0);
	/// <summary>
	/// Conversion runs one way only.
	/// </summary>
	public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// TextBlock that on Windows spreads the difference to the GDI text width over letter spacing, uses GDI line
/// heights and baselines, and snaps measured sizes to device pixels when layout rounding is on.
/// </summary>
public class Rc1TextBlock : TextBlock
{
	/// <summary>
	/// Static caches shared by every instance, filled once per family, style, weight and size and
	/// never emptied. The text itself is not part of the key.
	/// </summary>
	private static readonly Dictionary<(FontFamily family, FontStyle style, FontWeight weight, double size), double> naturalAscents = new();
	private static readonly Dictionary<(FontFamily family, FontStyle style, FontWeight weight, double size), double> naturalHeights = new();

	/// <summary>
	/// Makes the control pick up TextBlock styles rather than needing its own.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(TextBlock);

	protected override Size MeasureOverride(Size availableSize)
	{
		var size = base.MeasureOverride(availableSize);
		var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
		// With no LineHeight and with GDI metrics available, the line count is estimated from the
		// laid-out height, with a minimum of one. Each line then takes the GDI height: a laid-out
		// height of 48 with a natural line of 16 gives 3 lines, and a GDI height of 15 makes the
		// result 45.
		if (double.IsNaN(LineHeight) && DisplayMetrics(scale) is var (displayHeight, _))
		{
			var lines = Math.Max(1, (int)Math.Round(size.Height / NaturalLineHeight()));
			size = size.WithHeight(lines * displayHeight);
		}
		if (!UseLayoutRounding)
		{
			return size;
		}
		// Width is snapped only for NoWrap text, while height is always snapped.
		return new Size(TextWrapping == TextWrapping.NoWrap ? snap(size.Width) : size.Width, snap(size.Height));

		// Rounds to whole device pixels: at scale 1.25, a value of 10.3 becomes 12.875, which
		// rounds to 13 and gives 10.4.
		double snap(double value) => Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
	}
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Before attachment there is no TopLevel, so the scale falls back to 1. This step
		// recomputes with the window's scaling, and InvalidateMeasure lets MeasureOverride pick up
		// the new metrics.
		if (OperatingSystem.IsWindows())
		{
			ApplyDisplayWidths();
			PlaceBaseline();
			InvalidateMeasure();
		}
	}
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// Width is recomputed only on Windows and only for text or font changes. The baseline is
		// recomputed on every platform and also when LineHeight changes.
		if (OperatingSystem.IsWindows() && (change.Property == TextProperty || change.Property == FontSizeProperty || change.Property == FontFamilyProperty || change.Property == FontWeightProperty || change.Property == FontStyleProperty))
		{
			ApplyDisplayWidths();
		}
		if (change.Property == LineHeightProperty || change.Property == FontSizeProperty || change.Property == FontFamilyProperty || change.Property == FontWeightProperty || change.Property == FontStyleProperty)
		{
			PlaceBaseline();
		}
	}

	/// <summary>Sets letter spacing so single-line text takes the width GDI measures for it.</summary>
	private void ApplyDisplayWidths()
	{
		var value = Text ?? "";
		// Single characters and multi-line text get no spacing; any earlier local value is
		// cleared.
		if (value.Length < 2 || value.Contains('\n'))
		{
			ClearValue(LetterSpacingProperty);
			return;
		}
		var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal);
		double? target;
		// Only interop load failures are caught and treated as "no GDI width"; other exceptions
		// propagate.
		try
		{
			target = GdiText.Width(typeface, FontSize, value, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
		}
		catch (Exception exception) when (exception is MarshalDirectiveException or DllNotFoundException or EntryPointNotFoundException)
		{
			target = null;
		}
		if (target == null)
		{
			ClearValue(LetterSpacingProperty);
			return;
		}
		using var layout = new TextLayout(value, typeface, FontSize, null);
		// The surplus is shared per character: a GDI width of 103 against a layout width of 100
		// over 10 characters gives 0.3.
		var spacing = (target.Value - layout.WidthIncludingTrailingWhitespace) / value.Length;
		// Near-zero spacing clears the property instead of setting a local value.
		if (Math.Abs(spacing) < 0.001)
		{
			ClearValue(LetterSpacingProperty);
			return;
		}
		LetterSpacing = spacing;
	}

	/// <summary>GDI line height and ascent in DIPs on Windows; null elsewhere or when they are unavailable.</summary>
	private (double height, double ascent)? DisplayMetrics(double scale)
	{
		// Values come back in DIPs because GdiText divides device pixels by the scale.
		if (!OperatingSystem.IsWindows())
		{
			return null;
		}
		try
		{
			return GdiText.LineMetrics(new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal), FontSize, scale);
		}
		catch (Exception exception) when (exception is MarshalDirectiveException or DllNotFoundException or EntryPointNotFoundException)
		{
			return null;
		}
	}
	/// <summary>Cached baseline of a laid-out line for the current font.</summary>
	private double NaturalAscent()
	{
		// Measures a one-line "X" layout, so the cached baseline depends only on the font and
		// size.
		var key = (FontFamily, FontStyle, FontWeight, FontSize);
		if (!naturalAscents.TryGetValue(key, out var ascent))
		{
			using var layout = new TextLayout("X", new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal), FontSize, null);
			naturalAscents[key] = ascent = layout.Baseline;
		}
		return ascent;
	}

	/// <summary>Offsets rendering by the difference between the native and the laid-out baseline positions.</summary>
	private void PlaceBaseline()
	{
		var skiaHeight = NaturalLineHeight();
		var skiaAscent = NaturalAscent();
		var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
		// Target baseline: the laid-out ascent plus any LineHeight surplus over the natural
		// height, all placed above the text.
		var desired = (double.IsNaN(LineHeight) ? 0 : Math.Max(0, LineHeight - skiaHeight)) + skiaAscent;
		var native = DisplayMetrics(scale);
		double current;
		// GDI case: the GDI ascent plus half of LineHeight minus the GDI height. With no
		// LineHeight, a GDI ascent of 12 against a laid-out ascent of 11.5 shifts the text down
		// 0.5.
		if (native is var (height, ascent))
		{
			current = ascent + (double.IsNaN(LineHeight) ? 0 : (LineHeight - height) / 2);
		}
		else
		{
			// Without GDI metrics, half the surplus is used here against the full surplus in
			// desired. So LineHeight 20 over a natural height of 16 with ascent 12 gives desired
			// 16, current 14, and a shift up of 2.
			current = skiaAscent + (double.IsNaN(LineHeight) ? 0 : Math.Max(0, LineHeight - skiaHeight) / 2);
		}
		var offset = current - desired;
		// Offsets of 0.01 or less remove the transform. Any other offset replaces whatever
		// RenderTransform the control had.
		RenderTransform = Math.Abs(offset) > 0.01 ? new TranslateTransform(0, offset) : null;
	}
	private double NaturalLineHeight()
	{
		var key = (FontFamily, FontStyle, FontWeight, FontSize);
		if (!naturalHeights.TryGetValue(key, out var height))
		{
			using var layout = new TextLayout("X", new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal), FontSize, null);
			naturalHeights[key] = height = layout.Height;
		}
		return height;
	}
}

/// <summary>TextPresenter whose measured height lands on a device pixel.</summary>
public class Rc1TextPresenter : TextPresenter
{
	protected override Type StyleKeyOverride => typeof(TextPresenter);
	protected override Size MeasureOverride(Size availableSize)
	{
		var size = base.MeasureOverride(availableSize);
		var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
		// Only the height is rounded to device pixels; the width passes through unchanged.
		return new Size(size.Width, Math.Round(size.Height * scale, MidpointRounding.AwayFromZero) / scale);
	}
}

/// <summary>Win32 GDI text measurements.</summary>
internal static class GdiText
{
	/// <summary>
	/// Font handles that pass the face check stay alive and cached for the life of the process. A
	/// zero handle records a substituted face so it is not tried again.
	/// </summary>
	private static readonly Dictionary<(string face, int weight, bool italic, int size), nint> fonts = new();
	/// <summary>Cached GDI line height and ascent in device pixels; null when the face was substituted.</summary>
	private static readonly Dictionary<(string face, int weight, bool italic, int size), (int height, int ascent)?> lineMetrics = new();
	/// <summary>
	/// One memory device context, created on first use and shared by Metrics, LineMetrics and
	/// Width.
	/// </summary>
	private static nint dc;
	/// <summary>
	/// Sequential Unicode layout, so each char field takes two bytes as the native text-metric
	/// structure needs.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private struct TextMetric
	{
		public int Height, Ascent, Descent, InternalLeading, ExternalLeading, AveCharWidth, MaxCharWidth, Weight, Overhang, DigitizedAspectX, DigitizedAspectY;
		public char FirstChar, LastChar, DefaultChar, BreakChar;
		public byte Italic, Underlined, StruckOut, PitchAndFamily, CharSet;
	}
	[DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateFontW(int height, int width, int escapement, int orientation, int weight, uint italic, uint underline, uint strike, uint charset, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);
	[DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
	[DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint item);
	[DllImport("gdi32.dll")] private static extern bool DeleteObject(nint item);
	[DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
	[DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern bool GetTextExtentPoint32W(nint dc, string text, int length, out Extent size);
	/// <summary>Loads a private app font for this process.</summary>
	[DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int AddFontResourceExW(string path, uint flags, nint reserved);
	[DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int GetTextFaceW(nint dc, int count, System.Text.StringBuilder face);
	[DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern bool GetTextMetricsW(nint dc, out TextMetric metric);
	internal static void Register(string path)
	{
		if (OperatingSystem.IsWindows())
		{
			// The return value is ignored, and nothing happens off Windows.
			_ = AddFontResourceExW(path, 0x10, 0);
		}
	}
	/// <summary>Diagnostic GDI height/ascent/descent of a face at a set of pixel sizes.</summary>
	internal static string Metrics(string face)
	{
		if (!OperatingSystem.IsWindows())
		{
			return "";
		}
		var lines = new List<string>();
		// Each listed pixel size adds one "size:height/ascent/descent" entry, and the entries are
		// joined with spaces.
		foreach (var size in new[] { 11, 12, 13, 14, 15, 16, 17, 18, 20, 21, 22, 23, 24, 142 })
		{
			if (dc == nint.Zero)
			{
				dc = CreateCompatibleDC(nint.Zero);
			}
			// A negative height asks GDI for a character height of that many pixels rather than a
			// cell height.
			var handle = CreateFontW(-size, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, face);
			var previous = SelectObject(dc, handle);
			if (GetTextMetricsW(dc, out var native))
			{
				lines.Add($"{size}:{native.Height}/{native.Ascent}/{native.Descent}");
			}
			// The previous font is selected back before the new one is deleted, so the deleted
			// font is not left selected.
			_ = SelectObject(dc, previous);
			_ = DeleteObject(handle);
		}
		return string.Join(' ', lines);
	}
	internal static (double height, double ascent)? LineMetrics(Typeface typeface, double size, double scale)
	{
		if (!OperatingSystem.IsWindows())
		{
			return null;
		}
		// Uses the first family name and keeps only the text after the last '#', so "Fonts#Inter"
		// becomes "Inter".
		var family = typeface.FontFamily.FamilyNames.FirstOrDefault() ?? typeface.FontFamily.Name;
		if (family.Contains('#'))
		{
			family = family[(family.LastIndexOf('#') + 1)..];
		}
		// Pixel size is the DIP size times the scale, rounded, so 12 at 1.25 gives 15. Sizes that
		// round to zero or below return null.
		var device = (int)Math.Round(size * scale);
		if (device <= 0)
		{
			return null;
		}
		// Any style other than Normal, Oblique included, counts as italic.
		var key = (face: family, weight: (int)typeface.Weight, italic: typeface.Style != FontStyle.Normal, size: device);
		if (!lineMetrics.TryGetValue(key, out var metrics))
		{
			if (dc == nint.Zero)
			{
				dc = CreateCompatibleDC(nint.Zero);
			}
			var handle = CreateFontW(-device, 0, 0, 0, (int)typeface.Weight, key.italic ? 1u : 0, 0, 0, 1, 0, 0, 5, 0, family);
			var previous = SelectObject(dc, handle);
			var actual = new System.Text.StringBuilder(64);
			_ = GetTextFaceW(dc, actual.Capacity, actual);
			TextMetric native;
			// Metrics are stored only when the face GDI selected matches the requested name,
			// ignoring case, and the metrics call succeeds. A substituted face caches null.
			metrics = string.Equals(actual.ToString(), family, StringComparison.OrdinalIgnoreCase) && GetTextMetricsW(dc, out native) ? (native.Height, native.Ascent) : null;
			_ = SelectObject(dc, previous);
			_ = DeleteObject(handle);
			lineMetrics[key] = metrics;
		}
		// Converts back to DIPs: a height of 20 device pixels at scale 1.25 is 16.
		return metrics is var (height, ascent) ? (height / scale, ascent / scale) : null;
	}
	internal static double? Width(Typeface typeface, double size, string text, double scale = 1)
	{
		if (!OperatingSystem.IsWindows())
		{
			return null;
		}
		var family = typeface.FontFamily.FamilyNames.FirstOrDefault() ?? typeface.FontFamily.Name;
		if (family.Contains('#'))
		{
			family = family[(family.LastIndexOf('#') + 1)..];
		}
		var device = (int)Math.Round(size * scale);
		if (device <= 0)
		{
			return null;
		}
		var key = (face: family, weight: (int)typeface.Weight, italic: typeface.Style != FontStyle.Normal, size: device);
		// The context is created before the cache lookup because a cached handle is selected into
		// it below.
		if (dc == nint.Zero)
		{
			dc = CreateCompatibleDC(nint.Zero);
		}
		if (!fonts.TryGetValue(key, out var handle))
		{
			handle = CreateFontW(-device, 0, 0, 0, (int)typeface.Weight, key.italic ? 1u : 0, 0, 0, 1, 0, 0, 5, 0, family);
			var previous = SelectObject(dc, handle);
			var actual = new System.Text.StringBuilder(64);
			_ = GetTextFaceW(dc, actual.Capacity, actual);
			// On a face mismatch the font is unselected and deleted, and zero is cached so later
			// calls return null at once.
			if (!string.Equals(actual.ToString(), family, StringComparison.OrdinalIgnoreCase))
			{
				_ = SelectObject(dc, previous);
				_ = DeleteObject(handle);
				handle = nint.Zero;
			}
			fonts[key] = handle;
		}
		if (handle == nint.Zero)
		{
			return null;
		}
		// The shared context may hold a different font from an earlier call, so the wanted one is
		// selected every time.
		_ = SelectObject(dc, handle);
		// GDI reports the extent in device pixels, and dividing by the scale returns DIPs.
		return GetTextExtentPoint32W(dc, text, text.Length, out var extent) ? extent.Width / scale : null;
	}

	/// <summary>
	/// Two ints in order, matching the width and height GDI writes back.
	/// </summary>
	private struct Extent
	{
		public int Width;
		public int Height;
	}
}
