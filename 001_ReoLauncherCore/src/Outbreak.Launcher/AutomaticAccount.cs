using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Outbreak.Launcher;

/// <summary>The sign-up service refused the name: another player holds it under another password.</summary>
internal sealed class AccountNameTakenException() : Exception("Another player already uses that name in this game.");

/// <summary>
/// The game's network account, made by the launcher: the player name of the settings and a password kept for that
/// host and name, registered at the host's sign-up service and handed to the game, which applies it natively.
/// </summary>
internal sealed class AutomaticAccount : IDisposable
{
    internal const int DefaultSignupPort = 10128;
    const string Applied = "[COOP-AUTO] native-password-applied";
    readonly CancellationTokenSource stop = new();
    readonly HttpClient client = Client();
    readonly Action<string> status;
    readonly Uri endpoint;
    readonly string name;
    readonly string password;

    internal AutomaticAccount(string home, Settings settings, Action<string> status, Uri? signupEndpoint)
    {
        OnlineOptions.TryHost(settings.CoopHost, out var host);
        name = settings.AccountUsername;
        password = Password(home, host, name);
        endpoint = signupEndpoint ?? SignupEndpoint(host, DefaultSignupPort);
        this.status = status;
    }

    internal static Uri SignupEndpoint(string host, int port) =>
        new UriBuilder(Uri.UriSchemeHttp, host, port, "/reweb/signup/create_id.html").Uri;

    static HttpClient Client() => new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Creates the account, or signs in again with the same password; a name held under another password is refused.</summary>
    internal static async Task Register(HttpClient client, Uri endpoint, string user, string password, CancellationToken cancel)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user, ["password"] = password });
        using var response = await client.PostAsync(endpoint, form, cancel);
        if (response.StatusCode == HttpStatusCode.Conflict) throw new AccountNameTakenException();
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Makes sure the host's server knows this name with this machine's password before the game starts.</summary>
    internal static async Task Provision(string home, string host, string name, CancellationToken cancel, Uri? signupEndpoint = null)
    {
        var password = await Task.Run(() => Password(home, host, name), cancel);
        using var client = Client();
        await Register(client, signupEndpoint ?? SignupEndpoint(host, DefaultSignupPort), name, password, cancel);
    }

    /// <summary>The password of one name on one host: the system's credential store, or the launcher data on Windows.</summary>
    static string Password(string home, string host, string name)
    {
        if (!OperatingSystem.IsWindows()) return PlatformCredentials.Get(host, name);
        var file = Path.Combine(home, "network-accounts",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(host + "\n" + name))));
        if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: 15 } saved) return saved;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var value = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", 15);
        File.WriteAllText(file, value);
        return value;
    }

    /// <summary>Hands the password to the game and registers the account while the game starts.</summary>
    internal void Bind(ProcessStartInfo start)
    {
        start.Environment["REO_COOP_PASSWORD"] = password;
        status($"Signing in as {name}...");
        var cancel = stop.Token;
        _ = Task.Run(async () =>
        {
            try { await Register(client, endpoint, name, password, cancel); }
            catch when (cancel.IsCancellationRequested) { }
            catch (AccountNameTakenException error) { status(error.Message + " Choose another name in Co-op."); }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                status("The host's sign-up service did not answer, so the game may not sign in.");
            }
        });
    }

    /// <summary>Follows the game's error output for the line that says the password was applied.</summary>
    internal void Observe(string line)
    {
        if (line.Contains(Applied, StringComparison.Ordinal)) status($"Signed in as {name}.");
    }

    public void Dispose()
    {
        stop.Cancel();
        client.Dispose();
    }
}
