using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher;

/// <summary>
/// The randomizer configuration a co-op session shares: the host's randomizer mods with their seeds. Joiners ask
/// the host's discovery port for it (a query is the prefix plus a 16-byte nonce, the reply echoes both) and play it.
/// </summary>
internal static class RandomizerSession
{
    /// <summary>
    /// Format 1 is the only one Resolve accepts.
    /// </summary>
    private sealed record Configuration(int Format, string Game, List<ModManifest> Mods);

    internal static byte[] QueryPrefix { get; } = "REO-RANDOM?1"u8.ToArray();
    private static readonly byte[] ReplyPrefix = "REO-RANDOM!1"u8.ToArray();

    /// <summary>The answer to a query: the reply prefix, the query's nonce, then the configuration (empty: none).</summary>
    internal static byte[] Reply(byte[] query, byte[]? configuration) =>
        [.. ReplyPrefix, .. query.AsSpan(QueryPrefix.Length), .. configuration ?? []];

    /// <summary>The host's current configuration; empty when its game runs without one.</summary>
    internal static async Task<byte[]> Fetch(string host, CancellationToken cancel)
    {
        if (!OnlineOptions.TryHost(host, out var address))
            throw new IOException("Enter the host's address in Co-op.");
        // One nonce per Fetch, and the same query is resent, so a late reply to an earlier attempt
        // still matches.
        byte[] query = [.. QueryPrefix, .. RandomNumberGenerator.GetBytes(16)];
        byte[] expected = [.. ReplyPrefix, .. query.AsSpan(QueryPrefix.Length)];
        var target = new IPEndPoint(IPAddress.Parse(address), LanDiscovery.Port);
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // Three sends with a 1-second wait each, about 3 seconds before giving up.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await socket.SendAsync(query, target, cancel);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            wait.CancelAfter(TimeSpan.FromSeconds(1));
            // Only the 1-second window is swallowed; the caller's cancellation still propagates.
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(wait.Token);
                    // Only the address is compared, not the port. Other datagrams are ignored and
                    // waiting goes on until the window ends.
                    if (result.RemoteEndPoint.Address.Equals(target.Address) && result.Buffer.AsSpan().StartsWith(expected))
                        return result.Buffer[expected.Length..];
                }
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
        }
        throw new IOException("The host did not send its shared game settings. Check the address, and that UDP port 10129 reaches the host.");
    }

    /// <summary>
    /// A joiner plays the host's bytes unchanged, so both sides digest the same bytes.
    /// </summary>
    internal static string Digest(byte[] configuration) => Convert.ToHexStringLower(SHA256.HashData(configuration));

    /// <summary>
    /// The configuration of an online start and the mods it plays: a host shares its randomizer mods; a joiner
    /// replaces its own randomizer mods with the host's. Bytes is null when the session has no randomizer.
    /// </summary>
    internal static async Task<(byte[]? Bytes, List<ModManifest> Mods)> Resolve(
        Settings settings, List<ModManifest> mods, CancellationToken cancel)
    {
        // The joiner keeps these and drops its own randomizer mods.
        var others = mods.Where(m => !ModConfiguration.SupportsSeed(m)).ToList();
        // Any mode other than "join" shares its own randomizer mods.
        if (settings.ResolvedCoopMode != "join")
        {
            var shared = mods.Where(ModConfiguration.SupportsSeed).ToList();
            return shared.Count == 0
                ? (null, mods)
                : (JsonSerializer.SerializeToUtf8Bytes(new Configuration(1, settings.Game.Id, shared)), mods);
        }
        var bytes = await Fetch(settings.CoopHost, cancel);
        // Empty reply: the host runs no randomizer, so the joiner plays none either.
        if (bytes.Length == 0) return (null, others);
        Configuration? host;
        try { host = JsonSerializer.Deserialize<Configuration>(bytes); }
        catch (JsonException) { host = null; }
        // One null or non-randomizer mod rejects the whole configuration.
        if (host is not { Format: 1, Mods: not null } || host.Mods.Any(m => m is null || !ModConfiguration.SupportsSeed(m)))
            throw new IOException("The host shared game settings this launcher cannot read. Use the same launcher version.");
        if (host.Game != settings.Game.Id)
            throw new IOException("The host is playing the other game edition. Choose the same game.");
        return (bytes, [.. others, .. host.Mods]);
    }
}
