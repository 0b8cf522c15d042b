namespace Outbreak.Launcher.Desktop.Compatibility;

/// <summary>TextBlock whose Text setter reports whether the assigned text changed.</summary>
public sealed class StatusText : Avalonia.Controls.TextBlock
{
	protected override Type StyleKeyOverride => typeof(Avalonia.Controls.TextBlock);

	internal event Action<bool>? Assigned;

	public string Text
	{
		get => base.Text ?? "";
		set
		{
			// Assigned fires on every set; the flag tells subscribers whether the text actually
			// differed.
			var changed = !string.Equals(base.Text, value, StringComparison.Ordinal);
			base.Text = value;
			Assigned?.Invoke(changed);
		}
	}
}
