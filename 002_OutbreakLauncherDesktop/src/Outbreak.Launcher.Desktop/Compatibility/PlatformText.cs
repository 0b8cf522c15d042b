namespace Outbreak.Launcher.Desktop.Compatibility;

/// <summary>Run-time display names for platform features.</summary>
internal static class PlatformText
{
	/// <summary>Native name for external file removal on the host platform.</summary>
	internal static string RecycleBin =>
		OperatingSystem.IsWindows() ? "Recycle Bin" :
		"Trash";

	/// <summary>Host platform display name.</summary>
	internal static string SystemName =>
		OperatingSystem.IsWindows() ? "Windows" :
		OperatingSystem.IsMacOS() ? "macOS" :
		"Linux";
}
