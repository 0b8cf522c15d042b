/*
 * Covers co-op and online support: starting a hosted server stub and registering accounts, port
 * and host validation, signup endpoints and launch environment, LAN discovery with randomizer
 * sharing, discovery packet decoding, randomizer seed choice, and finishing a network trace.
 * FreeOffset picks a random port offset that HostedServer.CheckPorts accepts, so tests using real
 * ports do not collide with services already listening.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

// One class, so the tests that answer on the fixed discovery port 10129 never overlap.
public sealed class OnlineTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("online-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// CallerFilePath gives this source file's path, so the stubs folder is found two levels above
    /// the test project directory.
    /// </summary>
    private static string Stubs([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "stubs"));

    /// <summary>
    /// Tries random offsets until every port shifted by one is free; CheckPorts throws IOException
    /// for a busy one.
    /// </summary>
    private static int FreeOffset()
    {
        while (true)
        {
            var offset = Random.Shared.Next(1000, 50000);
            try { HostedServer.CheckPorts(offset); return offset; }
            catch (IOException) { }
        }
    }

    [Fact]
    public async Task HostedServerStandInCreatesSignsInAndRefusesAccounts()
    {
        // As on a Linux install: platform-services.json next to the program names the server worker.
        var services = Path.Combine(AppContext.BaseDirectory, "platform-services.json");
        // Adds a server entry to any existing platform-services.json next to the test binaries, or
        // starts a new object.
        var json = File.Exists(services) ? JsonNode.Parse(File.ReadAllText(services))!.AsObject() : [];
        json["server"] = new JsonObject
        {
            ["executable"] = Path.Combine(Stubs(), "opensnap", "worker.py"), ["source"] = Path.Combine(Stubs(), "opensnap"),
        };
        File.WriteAllText(services, json.ToJsonString());
        var offset = FreeOffset();
        using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        using var server = new HostedServer();
        await server.Start(folder, "127.0.0.1", cancel.Token, folder, offset);
        Assert.True(server.Running);
        using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        // The signup port is the current signup port plus the same offset the server started with.
        var endpoint = AutomaticAccount.SignupEndpoint("127.0.0.1", HostNetworking.Current.Signup + offset);
        await AutomaticAccount.Register(client, endpoint, "alice", "abcdefghij12345", cancel.Token);
        // Registering again with the same name and password succeeds.
        await AutomaticAccount.Register(client, endpoint, "alice", "abcdefghij12345", cancel.Token);
        await Assert.ThrowsAsync<AccountNameTakenException>(() =>
            AutomaticAccount.Register(client, endpoint, "alice", "wrongpassword12", cancel.Token));
        Assert.True(File.Exists(Path.Combine(HostedServer.StateFolder(folder, "file1"), "opensnap.db")));
    }

    [Fact]
    public void BusyBuiltInPortIsRefusedNamingItsOwner()
    {
        var offset = FreeOffset();
        // 10127 + offset is one of the game's built-in ports. This process holds it, so the error
        // should name this process.
        var listener = new TcpListener(IPAddress.Loopback, 10127 + offset);
        listener.Start();
        try
        {
            var error = Assert.Throws<IOException>(() => HostedServer.CheckPorts(offset));
            Assert.Contains($"{10127 + offset} TCP: {Process.GetCurrentProcess().ProcessName}", error.Message);
            Assert.Contains("built into the game", error.Message);
        }
        finally { listener.Stop(); }
    }

    [Theory]
    [InlineData(10128, 9091, null)]
    [InlineData(80, 9091, "from 1024 to 65535")]
    [InlineData(9091, 9091, "must differ")]
    [InlineData(10128, 10129, "used by the game")]
    public void PortErrorRules(int signup, int game, string? error)
    {
        // Cases: a valid pair; a signup port below 1024; equal ports; a game port on 10129, which
        // the game uses.
        var message = HostNetworking.PortError(signup, game);
        if (error is null) Assert.Null(message);
        else Assert.Contains(error, message);
    }

    [Theory]
    [InlineData("example.com")]
    [InlineData("256.1.1.1")]
    [InlineData("0.1.2.3")]
    [InlineData("224.0.0.1")]
    public void TryHostRefusesAnythingButAHostIpv4(string text) => Assert.False(OnlineOptions.TryHost(text, out _));

    [Theory]
    [InlineData("host", 0, "http://127.0.0.1:20000/reweb/signup/create_id.html")]
    [InlineData("join", 20001, "http://192.168.1.20:20001/reweb/signup/create_id.html")]
    [InlineData("join", 0, null)]
    public void SignupEndpointFollowsTheMode(string mode, int joinPort, string? expected)
    {
        var settings = new Settings { CoopMode = mode, CoopHost = " 192.168.001.020 ", SignupPort = 20000, JoinSignupPort = joinPort };
        Assert.Equal(expected, SignupEndpoints.For(settings)?.ToString());
    }

    [Theory]
    [InlineData("offline", "", "alice", null)]
    [InlineData("join", "", "alice", "Enter the host's address")]
    [InlineData("join", "10.0.0.300", "alice", "IPv4 address")]
    [InlineData("host", "10.0.0.3", "al ice", "player name")]
    [InlineData("join", "10.0.0.3", "alice", null)]
    public void OnlineStartNeedsAHostAndAName(string mode, string host, string name, string? error)
    {
        var settings = new Settings { CoopMode = mode, CoopHost = host, AccountUsername = name };
        if (error is null) Assert.Null(OnlineOptions.Error(settings));
        else Assert.Contains(error, OnlineOptions.Error(settings));
        string[] online = ["REO_COOP_AUTO_ACCOUNT=1", "REO_COOP_HOST=10.0.0.3", "REO_COOP_USERNAME=alice"];
        // The three REO_COOP variables, sorted by key, appear only for a valid host or join setup;
        // offline or invalid gives none.
        Assert.Equal(mode != "offline" && error is null ? online : [],
            OnlineOptions.LaunchEnvironment(settings).OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value}"));
    }

    [Fact]
    public async Task DiscoveryFindsTheHostAndTheJoinerPlaysItsRandomizer()
    {
        var host = new Settings { CoopMode = "host", CoopHost = "127.0.0.1", AccountUsername = "alice" };
        var items = new ModManifest { Id = "items", Name = "Items", ItemRandomizer = new() { Seed = 5 } };
        // The host resolves the randomizer bytes to share from its items mod.
        var (shared, _) = await RandomizerSession.Resolve(host, [items], default);
        var room = new LanDiscovery.Game("alice", "127.0.0.1", "1.0.21", true, 20000, "file1", "Room_1");
        // Answers discovery queries on loopback with this room and the host's randomizer bytes.
        using var responder = new LanDiscovery.Responder(() => room, () => shared, IPAddress.Loopback);
        Assert.Equal(room, await LanDiscovery.Ask("127.0.0.1", TimeSpan.FromSeconds(1), default));
        var joiner = new Settings { CoopMode = "join", CoopHost = "127.0.0.1", AccountUsername = "bob" };
        ModManifest[] own = [new() { Id = "weapons", WeaponShuffle = new() { Seed = 9 } }, new() { Id = "patch" }];
        // The joiner gets the host's bytes. It keeps its non-randomizer "patch" mod, drops its own
        // "weapons" shuffle, and plays the host's "items" with seed 5.
        var (bytes, mods) = await RandomizerSession.Resolve(joiner, [.. own], default);
        Assert.Equal(shared, bytes);
        Assert.Equal(["patch", "items"], mods.Select(m => m.Id));
        Assert.Equal(5u, mods[1].ItemRandomizer!.Seed);
    }

    [Theory]
    [InlineData("""REO-LAN!1{"name":"old","address":"10.0.0.2","version":"1.0.9","roomReady":false}""", true)]
    [InlineData("""REO-LAN!2{"name":"old","address":"10.0.0.2","version":"1.0.9","gameId":"file1"}""", false)]
    [InlineData("""REO-LAN!1{"name":"old","address":"10.0.0.2","version":"1.0.9","roomTitle":"no spaces"}""", false)]
    [InlineData("""REO-LAN!1{"name":"old","address":"localhost","version":"1.0.9"}""", false)]
    [InlineData("""REO-LAN!1["old"]""", false)]
    public void DecodeTakesOnlyWellFormedReplies(string packet, bool accepted) =>
        Assert.Equal(accepted ? new LanDiscovery.Game("old", "10.0.0.2", "1.0.9", false) : null,
            LanDiscovery.Decode(Encoding.UTF8.GetBytes(packet)));

    [Fact]
    public void SeedsAreCustomOrNewAndJoinersKeepTheirs()
    {
        var seeds = new RandomizerSeeds();
        ModManifest Mod() => new() { Id = "r", Name = "Rand", ItemRandomizer = new(), EnemyRandomizer = new() { Seed = 3 } };
        // A custom seed of 77 applies to both randomizers in the mod, replacing the manifest's 3.
        var custom = seeds.ForLaunch([Mod()], "offline",
            new Dictionary<string, ModConfiguration> { ["r"] = new() { UseCustomSeed = true, Seed = 77 } })[0];
        Assert.Equal((77u, 77u), (custom.ItemRandomizer!.Seed, custom.EnemyRandomizer!.Seed));
        // Host mode without a custom seed gets a new item seed.
        var fresh = seeds.ForLaunch([Mod()], "host", new Dictionary<string, ModConfiguration>())[0];
        Assert.NotEqual(77u, fresh.ItemRandomizer!.Seed);
        // A joiner keeps the manifest's own seed of 3.
        Assert.Equal(3u, seeds.ForLaunch([Mod()], "join", new Dictionary<string, ModConfiguration>())[0].EnemyRandomizer!.Seed);
        // Describe names the first randomizer mod and its item seed; a manifest without
        // randomizers adds nothing.
        Assert.Equal($"Rand seed {fresh.ItemRandomizer.Seed}", RandomizerSeeds.Describe([fresh, new ModManifest()]));
    }

    [Fact]
    public void NetworkTraceKeepsTheWholeRecords()
    {
        NetworkTrace.Start(folder);
        // The raw trace gets one whole record, then a cut-off one with no newline.
        File.AppendAllText(Path.Combine(folder, "coop-trace.raw.jsonl"), "{\"kind\":\"send\"}\n{\"kind\":\"re");
        NetworkTrace.Finish(folder);
        var lines = File.ReadAllLines(Path.Combine(folder, "coop-trace.jsonl"));
        // The finished trace has three lines, whose last reports 2 records kept and the cut-off
        // one dropped.
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"send\"", lines[1]);
        Assert.Contains("\"records\":2,\"dropped\":1", lines[2]);
    }
}
