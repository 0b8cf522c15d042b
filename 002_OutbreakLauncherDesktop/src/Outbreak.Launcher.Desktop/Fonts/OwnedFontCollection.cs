/*
 * Loads one font file into Avalonia under the fonts:OutbreakOwned collection key and returns a
 * FontFamily that addresses it. Load registers the file with GdiText, builds the collection, adds
 * it to the font manager, and then resolves the family back through the manager. The constructor
 * rejects any file whose family name differs from the expected one. Both checks report failure
 * with an IOException.
 */
using System;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Outbreak.Launcher.Desktop.Compatibility;

namespace Outbreak.Launcher.Desktop;

internal sealed class OwnedFontCollection : FontCollectionBase
{
    public override Uri Key { get; } = new("fonts:OutbreakOwned");

    internal OwnedFontCollection(string path)
    {
        using FileStream source = File.OpenRead(path);
        if (!TryAddGlyphTypeface(source, out GlyphTypeface typeface) ||
            typeface.FamilyName != "Outbreak Dialogue UI")
        {
            throw new IOException("The owned game font could not be loaded.");
        }
    }

    internal static FontFamily Load(string path)
    {
        GdiText.Register(path);
        OwnedFontCollection collection = new(path);
        FontManager.Current.AddFontCollection(collection);
        FontFamily family = new("fonts:OutbreakOwned#Outbreak Dialogue UI");
        if (!FontManager.Current.TryGetGlyphTypeface(
                new Typeface(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                out GlyphTypeface installed) ||
            installed.FamilyName != "Outbreak Dialogue UI")
        {
            throw new IOException("The Outbreak font collection did not resolve correctly.");
        }
        return family;
    }
}
