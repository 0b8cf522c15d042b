/*
 * Checks a compiler folder against its setup receipt. The receipt must match the expected format,
 * file count, archive hash and driver hash, and then every listed file must exist with its
 * recorded size and SHA-256. Any mismatch, or an IO, access, JSON or argument error, yields false.
 */
using System.Text.Json;
namespace Outbreak.Launcher;

internal static partial class PortableCompilerSetup {
    /// <summary>True when <paramref name="folder"/> holds the complete supported compiler, every file as its setup receipt recorded it.</summary>
    internal static async Task<bool> Valid(string folder, IProgress<ImportProgress>? progress, CancellationToken cancel) {
        try {
            if (!Directory.Exists(folder) || IsLink(folder)) return false;
            var receiptPath = LocalGameBuild.Inside(folder, "compiler-setup.json");
            if (!File.Exists(receiptPath)) return false;
            var receipt = JsonSerializer.Deserialize<Receipt>(await File.ReadAllTextAsync(receiptPath, cancel));
            if (receipt is not { Format: 1, Files.Length: 5601 } || receipt.ArchiveSha256 != ArchiveHash || receipt.Files.SingleOrDefault(f => f.Path == Driver)?.Sha256 != CompilerHash) return false;
            var done = 0;
            foreach (var file in receipt.Files) {
                cancel.ThrowIfCancellationRequested();
                var path = LocalGameBuild.Inside(folder, file.Path);
                // Length is compared first, so a file of the wrong size fails without being
                // hashed.
                if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || await Hash(path, cancel) != file.Sha256) return false;
                // Progress is reported every 100 files, so the last few files below a multiple of
                // 100 are not reported.
                if (++done % 100 == 0) progress?.Report(new(done, receipt.Files.Length, "Checking Windows x64 build tools", "Checking compiler"));
            }
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }
}
