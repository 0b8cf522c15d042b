/*
 * Validates a PS2 disc image against the game the user selected. Check reads SYSTEM.CNF, takes its
 * single BOOT2 executable path and derives a serial from the file name. It then requires the
 * serial to be known, to belong to the selected game, to name that game's ELF and to hash to the
 * expected value. Every rejection throws InvalidDataException with the requirement text for that
 * game appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Outbreak.Launcher;

internal static class DiscValidation
{
    internal const string Required = "Required: Outbreak File #1, NTSC-U v2.00 (SLUS-20765).";
    /// <summary>
    /// Any id other than "file2" gets the File #1 text.
    /// </summary>
    internal static string RequiredFor(string game) => game == "file2" ? "Required: Outbreak File #2, NTSC-U v1.05 (SLUS-20984)." : Required;
    internal static string VerifiedFor(string game) => RequiredFor(game).Replace("Required:", "Verified:");
    internal static string? GameForSerial(string serial) => Titles.GetValueOrDefault(serial);
    static readonly Dictionary<string, string> Titles = new()
    {
        ["SLUS-20765"] = "file1", ["SLES-51589"] = "file1", ["SLPM-65428"] = "file1", ["SLPM-74201"] = "file1",
        ["SLUS-20984"] = "file2", ["SLES-53319"] = "file2", ["SLPM-65692"] = "file2"
    };

    internal static Verified Check(DiscImage image, GameDefinition game, string expectedHash, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var required = RequiredFor(game.Id);
        InvalidDataException Invalid(string message) => new(message + " " + required);
        // SingleOrDefault also throws if more than one file is named SYSTEM.CNF.
        var config = image.Entries.SingleOrDefault(e => !e.Directory && e.Name.Equals("SYSTEM.CNF", StringComparison.OrdinalIgnoreCase)) ?? throw Invalid("This is not a bootable PS2 game ISO: SYSTEM.CNF is missing.");
        // The pattern is case-insensitive and multiline, and accepts cdrom: or cdrom0:, either
        // slash and CRLF endings. The BOM is trimmed so that an entry on the first line still
        // matches. Each regex times out after one second.
        var matches = Regex.Matches(image.ReadText(config, 16384).TrimStart('\uFEFF'), @"(?im)^[ \t]*BOOT2[ \t]*=[ \t]*cdrom0?:[\\/]+([^ \t\r\n]+)[ \t]*\r?$", RegexOptions.None, TimeSpan.FromSeconds(1));
        if (matches.Count != 1) throw Invalid("Invalid PS2 boot configuration: expected one BOOT2 entry in SYSTEM.CNF.");
        var path = matches[0].Groups[1].Value.Replace('\\', '/');
        // Drops the ISO 9660 version suffix, so cdrom0:\SLUS_207.65;1 becomes SLUS_207.65.
        if (path.EndsWith(";1", StringComparison.Ordinal)) path = path[..^2];
        if (!Regex.IsMatch(path, @"^[A-Za-z0-9_.-]+(?:/[A-Za-z0-9_.-]+)*$", RegexOptions.None, TimeSpan.FromSeconds(1)) || path.Split('/').Any(p => p is "." or "..")) throw Invalid("Invalid PS2 boot path in SYSTEM.CNF.");
        var elf = image.Entries.SingleOrDefault(e => !e.Directory && e.Name.Equals(path, StringComparison.OrdinalIgnoreCase)) ?? throw Invalid("The ISO is incomplete: its BOOT2 executable is missing.");
        var idMatch = Regex.Match(Path.GetFileName(path).ToUpperInvariant(), @"^([A-Z]{4})_(\d{3})\.(\d{2})$");
        // SLUS_207.65 gives SLUS-20765; a nonmatching name gives "unknown serial", whose prefix
        // "unkn" falls through to unknown region.
        var serial = idMatch.Success ? idMatch.Groups[1].Value + "-" + idMatch.Groups[2].Value + idMatch.Groups[3].Value : "unknown serial";
        var region = (serial[..Math.Min(serial.Length, 4)]) switch { "SLUS" or "SCUS" => "NTSC-U (North America)", "SLES" or "SCES" => "PAL (Europe/Australia)", "SLPM" or "SLPS" or "SCPS" => "NTSC-J (Japan)", "SCAJ" or "SLKA" or "SCKA" => "NTSC-J (Asia)", _ => "unknown region" };
        var detectedGame = Titles.TryGetValue(serial, out var detected);
        var detectedName = detected == "file1" ? "Outbreak File #1" : detected == "file2" ? "Outbreak File #2" : "PS2 disc";
        var detectedText = $"{detectedName}, {region}, {serial}";
        if (!detectedGame) throw Invalid($"Unsupported game or edition detected: {detectedText}.");
        if (detected != game.Id) throw Invalid($"Wrong game selected. Detected {detectedText}. Select the matching game.");
        // A known serial whose file name differs from game.ElfName, such as another region's
        // edition, passes the game check but stops here.
        if (!path.Equals(game.ElfName, StringComparison.OrdinalIgnoreCase)) throw Invalid($"Unsupported region/edition. Detected {detectedText}.");
        // The hash is compared case-insensitively with expectedHash and returned in Verified.
        var actual = image.Hash(elf, cancel);
        if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw Invalid($"Unsupported revision or modified/damaged executable. Detected {detectedText}; its SHA-256 does not match the supported build.");
        return new(elf, actual, VerifiedFor(game.Id));
    }

    internal record Verified(DiscEntry Elf, string Sha256, string Description);
}
