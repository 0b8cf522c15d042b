/*
 * Wraps Avalonia's StorageProvider save and folder pickers in objects that are set up through
 * properties and shown with ShowDialog(owner). The caller awaits true, then reads FileName or
 * FolderName. A cancelled picker, or a picked item with no local path, returns false and keeps the
 * earlier name.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Outbreak.Launcher.Desktop.Compatibility;

/// <summary>Avalonia StorageProvider dialog wrapper that preserves the existing caller API.</summary>
public sealed class SaveFileDialog
{
	public string Title { get; set; } = "Save";
	public string Filter { get; set; } = "";
	public string FileName { get; set; } = "";

	public async Task<bool?> ShowDialog(Window owner)
	{
		var types = FilePickers.Types(Filter);
		// The default extension is the first pattern of the first file type with leading asterisks
		// and dots trimmed, so "*.txt" gives "txt". It stays null when there are no types.
		var options = new Avalonia.Platform.Storage.FilePickerSaveOptions
		{
			Title = Title,
			SuggestedFileName = FileName,
			FileTypeChoices = types,
			DefaultExtension = types.FirstOrDefault()?.Patterns?.FirstOrDefault()?.TrimStart('*', '.')
		};
		var file = await owner.StorageProvider.SaveFilePickerAsync(options);
		var path = file?.TryGetLocalPath();
		if (path == null)
		{
			return false;
		}
		FileName = path;
		return true;
	}
}

/// <summary>Avalonia StorageProvider folder dialog wrapper that preserves the older caller API.</summary>
public sealed class OpenFolderDialog
{
	public string Title { get; set; } = "Select folder";
	public string InitialDirectory { get; set; }
	public bool Multiselect { get; set; }
	public string FolderName { get; private set; } = "";

	public async Task<bool?> ShowDialog(Window owner)
	{
		var options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
		{
			Title = Title,
			SuggestedStartLocation = await FilePickers.Folder(owner, InitialDirectory),
			AllowMultiple = Multiselect
		};
		// Only the first picked folder is kept, even when Multiselect lets the user pick several.
		var folder = (await owner.StorageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
		var path = folder?.TryGetLocalPath();
		if (path == null)
		{
			return false;
		}
		FolderName = path;
		return true;
	}
}
