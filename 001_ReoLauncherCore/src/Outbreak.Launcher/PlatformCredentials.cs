/*
 * Returns a 15-character secret for a host and username from the operating system's credential
 * store. On macOS it runs a Keychain helper found beside the application or in the build tree.
 * Elsewhere it uses secret-tool to look up an item keyed by a SHA-256 hex of the host and
 * username, and when none exists it generates a random value and stores it. Run launches each
 * tool, collects its output under a timeout and checks its format.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Outbreak.Launcher;

static class PlatformCredentials
{
    internal static string Get(string host, string username)
    {
        if (OperatingSystem.IsMacOS())
        {
            string root = PlatformPaths.FindRoot(AppContext.BaseDirectory);
            string? helper = new[] {
                Path.Combine(AppContext.BaseDirectory, "tools", "AccountKeychain"),
                Path.Combine(root, "build-macos", "launcher-tools", "AccountKeychain")
            }.FirstOrDefault(File.Exists) ?? throw new IOException("The macOS Keychain helper is missing from this installation.");
            return Run(helper, [host, username]);
        }
        // The newline separator keeps pairs such as "ab","c" and "a","bc" from hashing to the same
        // item.
        string item = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(host + "\n" + username)));
        // Empty stdout means the item is absent.
        string existing = Run("secret-tool", ["lookup", "application", "OutbreakRecomp", "identity", item],
            allowEmpty: true, allowMissing: true);
        if (existing.Length > 0) return existing;
        // Fifteen characters drawn from a 36-symbol alphabet by RandomNumberGenerator match the
        // format Run checks on lookup.
        string value = new(Enumerable.Range(0, 15).Select(_ =>
            "abcdefghijklmnopqrstuvwxyz0123456789"[RandomNumberGenerator.GetInt32("abcdefghijklmnopqrstuvwxyz0123456789".Length)]).ToArray());
        // The secret goes through standard input rather than the argument list; the store prints
        // nothing, and that is accepted on exit code 0.
        Run("secret-tool", ["store", "--label=Outbreak network account", "application", "OutbreakRecomp", "identity", item],
            input: value, allowEmpty: true);
        return value;
    }

    static string Run(string executable, string[] args, string? input = null, bool allowEmpty = false, bool allowMissing = false)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardOutput = true,
            RedirectStandardError = true, RedirectStandardInput = input != null };
        foreach (string argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not open the operating system credential store.");
        if (input != null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
        // Both streams are drained concurrently before waiting, so a full pipe cannot stall the
        // child process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 60 seconds the process and its children are killed.
        if (!process.WaitForExit(60000)) { process.Kill(true); throw new IOException("Credential-store access timed out."); }
        string value = output.GetAwaiter().GetResult().Trim();
        error.GetAwaiter().GetResult();
        // Empty output is returned only for an allowed empty success or an allowed exit code 1
        // meaning the item is absent.
        if (value.Length == 0 && ((allowEmpty && process.ExitCode == 0) || (allowMissing && process.ExitCode == 1))) return "";
        // Any other result needs exit code 0 and exactly 15 ASCII letters or digits, which also
        // applies to the macOS helper's output.
        if (process.ExitCode != 0 || value.Length != 15 || value.Any(c => !char.IsAsciiLetterOrDigit(c)))
            throw new IOException(OperatingSystem.IsMacOS()
                ? "Could not access the saved network credential in macOS Keychain."
                : "Could not access the saved network credential. Linux requires a running Secret Service and secret-tool.");
        return value;
    }
}
