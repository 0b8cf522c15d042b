/*
 * Declares two positional records, one for a package file entry and one for an update plan.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher;

public record PackageFile(string Path, long Bytes, string Sha256);
/// <summary>
/// Nothing checks these values when the record is created, and equality compares all six of them.
/// </summary>
public record UpdatePlan(string Work, string Source, string Target, string Version, int ParentPid, long ParentStarted);
