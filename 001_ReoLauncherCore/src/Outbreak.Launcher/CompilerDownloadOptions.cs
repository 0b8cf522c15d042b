/*
 * Builds the download options from two environment variables, using defaults when a variable is
 * unset or blank and rejecting values that are not integers or are out of range.
 */
using System.IO;

namespace Outbreak.Launcher;

sealed record CompilerDownloadOptions(TimeSpan IdleTimeout, int Retries)
{
    internal static CompilerDownloadOptions FromEnvironment()
    {
        static int Read(string name, int fallback, int minimum, int maximum)
        {
            string? raw = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            if (!int.TryParse(raw, out int value) || value < minimum || value > maximum)
                throw new IOException($"{name} must be between {minimum} and {maximum}.");
            return value;
        }
        // The idle timeout defaults to 120 seconds within 1–3600, and retries default to 3 within
        // 0–10.
        return new(TimeSpan.FromSeconds(Read("REO_COMPILER_DOWNLOAD_IDLE_SECONDS", 120, 1, 3600)),
                   Read("REO_COMPILER_DOWNLOAD_RETRIES", 3, 0, 10));
    }
}
