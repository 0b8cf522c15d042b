using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Text.Json;

namespace Outbreak.Launcher;

/// <summary>
/// LAN discovery for room hosts. It uses a fixed, game-specific UDP protocol so a receiver accepts
/// only one byte patterns and cannot use the request to reveal anything.
/// </summary>
/// <remarks>
/// A host answers only for its own game edition; older file1 and file2
/// rooms never answer a discovery for one another.
/// </remarks>
public static partial class LanDiscovery
{
    public const int Port = 10129;
    private const int MaxPacket = 512;
    /// <summary>
    /// The responder compares the whole datagram with its own edition's query. A file1 host
    /// therefore never answers File2Query, and the reverse also holds.
    /// </summary>
    private static readonly byte[] Query = "REO-LAN?1"u8.ToArray();
    private static readonly byte[] ReplyPrefix = "REO-LAN!1"u8.ToArray();
    private static readonly byte[] File2Query = "REO-LAN?2:file2"u8.ToArray();
    private static readonly byte[] File2ReplyPrefix = "REO-LAN!2"u8.ToArray();

    /// <summary>
    /// An unknown edition throws rather than falling back to file1.
    /// </summary>
    private static byte[] QueryFor(string game) => game switch
    {
        "file1" => Query,
        "file2" => File2Query,
        _ => throw new ArgumentException("Unknown game edition.", nameof(game)),
    };

    /// <summary>A discovered room.</summary>
    public sealed record Game(string Name, string Address, string Version, bool RoomReady, int Signup = AutomaticAccount.DefaultSignupPort, string GameId = "file1", string RoomTitle = "");

    /// <summary>Encodes the receiver's JSON reply.</summary>
    internal static byte[] Encode(Game game)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { name = game.Name, address = game.Address, version = game.Version, roomReady = game.RoomReady, signup = game.Signup, gameId = game.GameId, roomTitle = game.RoomTitle });
        // This call is kept only for its exception, which rejects an unknown GameId before a reply
        // is built.
        QueryFor(game.GameId);
        return [.. (game.GameId == "file2" ? File2ReplyPrefix : ReplyPrefix), .. json];
    }

    /// <summary>
    /// A title must be 1–15 ASCII letters, digits or underscores. Decode accepts an empty title
    /// separately.
    /// </summary>
    private static bool ValidTitle(string title) => title.Length is > 0 and <= 15 && title == title.Trim() && title.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>The directed broadcast address of every active IPv4 network on this machine.</summary>
    /// <remarks>
    /// On managed systems, a global IPv4 broadcast (255.255.255.255) is often blocked, whereas a
    /// subnet-directed broadcast is the natural way to search for room hosts on the current network.
    /// </remarks>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // The global broadcast goes out first, then one directed broadcast per subnet.
        yield return IPAddress.Broadcast;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var address in adapter.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses with a known mask have a directed broadcast.
                if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask is null)
                    continue;
                byte[] ip = address.Address.GetAddressBytes();
                byte[] mask = address.IPv4Mask.GetAddressBytes();
                for (int i = 0; i < 4; i++)
                    ip[i] = (byte)(ip[i] | ~mask[i]);
                yield return new IPAddress(ip);
            }
        }
    }

    /// <summary>Broadcasts a query and collects room hosts until <paramref name="wait"/> elapses.</summary>
    /// <param name="wait">How long to listen after the query.</param>
    /// <param name="cancel">Abandons the search. (Timing out is not an error, so it is not observed.)</param>
    /// <param name="game">Which game edition's rooms to find.</param>
    /// <returns>The discovered rooms.</returns>
    /// <exception cref="OperationCanceledException"><paramref name="cancel"/> was triggered.</exception>
    public static Task<List<Game>> Search(TimeSpan wait, CancellationToken cancel, string game = "file1") => Collect([.. BroadcastAddresses().Distinct()], wait, cancel, game);

    /// <summary>Finds the room at one address. Null when it does not answer in <paramref name="wait"/>.</summary>
    public static async Task<Game?> Ask(string address, TimeSpan wait, CancellationToken cancel, string game = "file1")
    {
        // An address that TryHost rejects returns null without sending anything.
        if (!OnlineOptions.TryHost(address, out string host))
            return null;
        var found = await Collect([IPAddress.Parse(host)], wait, cancel, game).ConfigureAwait(false);
        return found.FirstOrDefault();
    }

    private static async Task<List<Game>> Collect(IPAddress[] targets, TimeSpan wait, CancellationToken cancel, string edition)
    {
        byte[] query = QueryFor(edition);
        var found = new Dictionary<string, Game>();
        // A local port of 0 gives an ephemeral port. EnableBroadcast is required before sending to
        // broadcast addresses.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        foreach (var target in targets)
        {
            // A send that fails for one target does not stop the others.
            try { await socket.SendAsync(query, new IPEndPoint(target, Port), cancel).ConfigureAwait(false); }
            catch (SocketException) { }
        }
        // The wait starts only after every query has been sent. Linking to cancel lets the caller
        // end the loop early.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(wait);
        // At most 32 rooms are collected.
        while (found.Count < 32)
        {
            UdpReceiveResult result;
            // A SocketException on receive, such as one caused by an ICMP error after a send,
            // skips to the next datagram.
            try { result = await socket.ReceiveAsync(limit.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            // Results are keyed by address, so a host reached through several broadcast addresses
            // counts once, and its last reply wins.
            if (Decode(result.Buffer) is Game game && game.GameId == edition)
                found[game.Address] = game;
        }
        // Timing out only breaks the loop. Only the caller's own cancellation throws here.
        cancel.ThrowIfCancellationRequested();
        return [.. found.Values.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Answers discovery queries with its description. Listens until <see cref="Dispose"/>.</summary>
    /// <param name="describe">Builds the current description; invoked per request, so it can change.</param>
    public sealed class Responder : IDisposable
    {
        private readonly UdpClient socket;
        private readonly CancellationTokenSource stop = new();
        private readonly Func<Game> describe;
        private readonly Func<byte[]?>? randomizers;
        public Responder(Func<Game> describe, Func<byte[]?>? randomizers = null, IPAddress? bindAddress = null)
        {
            this.describe = describe;
            this.randomizers = randomizers;
            // The listener binds the fixed discovery Port, so binding fails while another socket
            // holds it.
            socket = new UdpClient(new IPEndPoint(bindAddress ?? IPAddress.Any, Port));
            // Serve keeps running in the background; the constructor does not wait for it.
            _ = Serve();
        }

        private async Task Serve()
        {
            // A small arrival gate keeps malformed or forged datagrams from turning this always-on
            // listener into a reflected-amplification or CPU-usage vector.
            long windowStart = Environment.TickCount64;
            int answered = 0;
            while (!stop.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try { result = await socket.ReceiveAsync(stop.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    // Receive errors end the loop only after Dispose. Otherwise listening
                    // continues.
                    if (stop.IsCancellationRequested) break;
                    continue; // a forged ICMP error must not disable discovery for this edition
                }
                // The description is rebuilt for each datagram, so edition and title changes apply
                // to the next reply.
                var game = describe();
                bool lanProbe = result.Buffer.AsSpan().SequenceEqual(QueryFor(game.GameId));
                // A randomizer probe must be exactly the prefix plus 16 bytes.
                bool randomProbe = result.Buffer.Length == RandomizerSession.QueryPrefix.Length + 16
                    && result.Buffer.AsSpan().StartsWith(RandomizerSession.QueryPrefix);
                // Datagrams that match neither probe get no reply and do not count toward the
                // limit.
                if (lanProbe || randomProbe)
                {
                    long tick = Environment.TickCount64;
                    // At most 20 replies are sent per window. The window restarts with the first
                    // probe more than 1000 ms after it began.
                    if (tick - windowStart > 1000) { windowStart = tick; answered = 0; }
                    if (++answered <= 20)
                    {
                        try
                        {
                            byte[] reply = lanProbe ? Encode(game) : RandomizerSession.Reply(result.Buffer, randomizers?.Invoke());
                            await socket.SendAsync(reply, result.RemoteEndPoint, stop.Token).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                        {
                            continue; // a reply to a datagram that raised a forged ICMP error
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // Cancelling before disposing makes the receive loop see stop and exit, instead of
            // treating the disposed-socket error as one to skip.
            stop.Cancel();
            socket.Dispose();
        }
    }
}
