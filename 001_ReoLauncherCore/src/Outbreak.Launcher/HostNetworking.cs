/*
 * Works out and opens the network paths a hosted game needs. Ports builds the port list from the
 * fixed game ports and the settable Current pair, and PortError checks a new pair before it is
 * used. The firewall check, the UPnP mapping and the port-owner lookup all read that list. The
 * Windows port lookup and the firewall methods go through Run, which starts a command-line program
 * and returns its output or an empty string. OpenPorts finds the router once with SSDP and caches
 * it in router, then sends one SOAP mapping request per port and records each accepted port in
 * forwarded, so ClosePorts removes exactly those. LocalAddresses, PublicAddress and
 * BehindAnotherNat supply the addresses to show friends and whether the router itself sits behind
 * another NAT.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Outbreak.Launcher;

/// <summary>The ports of a hosted game, the addresses friends can use, the firewall and the router's port forwarding.</summary>
internal static class HostNetworking
{
    internal sealed record HostPorts(int Signup, int Game);
    internal sealed record Port(int Number, string Protocol);
    internal enum AddressKind { Home, Vpn, Other }
    internal sealed record LocalAddress(string Address, string Label, AddressKind Kind);
    /// <summary>
    /// RouterAddress is the external address the router reported, or null when the router was not
    /// asked or did not answer; Message is empty when Opened is true.
    /// </summary>
    internal sealed record Forwarding(bool Opened, string Message, string? RouterAddress);

    /// <summary>Where the public-address lookup is asked; NORRADOR_PUBLIC_ADDRESS_URL replaces it.</summary>
    internal const string PublicAddressService = "https://api.ipify.org";
    /// <summary>
    /// Shared start of the firewall rule names and the router mapping descriptions built by
    /// RuleName.
    /// </summary>
    const string RulePrefix = "Outbreak co-op";

    /// <summary>
    /// Ports reads this on every access, so setting a new pair changes what later firewall checks
    /// and port mappings use.
    /// </summary>
    internal static HostPorts Current { get; set; } = new(AutomaticAccount.DefaultSignupPort, 9091);

    /// <summary>Every port a host receives on: the two built into the game, the chosen two, and LAN discovery.</summary>
    internal static IReadOnlyList<Port> Ports =>
    [
        new(9090, "UDP"), new(10127, "TCP"), new(Current.Signup, "TCP"), new(Current.Game, "UDP"), new(LanDiscovery.Port, "UDP"),
    ];

    /// <summary>
    /// Returns null when the pair is acceptable, otherwise the message of the first failing check:
    /// range first, then equality, then a clash with the fixed game ports. For example, (9091,
    /// 9091) passes the range check and then fails as equal.
    /// </summary>
    internal static string? PortError(int signup, int game)
    {
        if (signup is < 1024 or > 65535 || game is < 1024 or > 65535) return "Ports must be numbers from 1024 to 65535.";
        if (signup == game) return "The sign-up and game ports must differ.";
        if (new[] { signup, game }.Any(p => p is 9090 or 10127 or LanDiscovery.Port))
            return "Ports 9090, 10127 and 10129 are used by the game itself. Choose other ports.";
        return null;
    }

    /// <summary>"port protocol: program (process id)" for each busy port whose owner this user may see.</summary>
    internal static List<string> PortOwners(List<(int Port, string Protocol)> ports)
    {
        var owners = new List<string>();
        // Distinct drops repeated (port, protocol, pid) entries, such as one socket seen through
        // several descriptors of the same process.
        foreach (var (port, protocol, pid) in Listeners().Distinct())
        {
            if (!ports.Contains((port, protocol))) continue;
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited, so
                // that entry is skipped.
                using var process = Process.GetProcessById(pid);
                owners.Add($"{port} {protocol}: {process.ProcessName} (process {pid})");
            }
            catch (ArgumentException) { }
        }
        return owners;
    }

    static IEnumerable<(int Port, string Protocol, int Pid)> Listeners()
    {
        if (OperatingSystem.IsWindows())
        {
            // "  TCP    0.0.0.0:10128    0.0.0.0:0    LISTENING    1234" and "  UDP    0.0.0.0:9090    *:*    1234"
            foreach (var line in Run("netstat", "-ano").Split('\n'))
            {
                // Splitting on spaces with empty entries removed gives protocol, local address,
                // remote address, then state for TCP; UDP lines have no state, so only TCP lines
                // must show LISTENING.
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 4 || f[0] is not ("TCP" or "UDP") || f[0] == "TCP" && f[3] != "LISTENING") continue;
                // The port is taken after the last colon, so IPv6 forms such as [::]:9090 also
                // parse, and the process id is the last field; the TCP example above gives (10128,
                // "TCP", 1234).
                if (int.TryParse(f[1][(f[1].LastIndexOf(':') + 1)..], out var port) && int.TryParse(f[^1], out var pid))
                    yield return (port, f[0], pid);
            }
            yield break;
        }
        // Elsewhere the lookup reads /proc and yields nothing when it is absent.
        if (!Directory.Exists("/proc/net")) yield break;
        // /proc/net/{tcp,udp}[6]: "sl local_address rem_address st ... inode"; 0A is a TCP listener, 07 a bound UDP socket.
        var sockets = new Dictionary<string, (int, string)>();
        foreach (var (file, protocol, state) in new[] { ("tcp", "TCP", "0A"), ("tcp6", "TCP", "0A"), ("udp", "UDP", "07"), ("udp6", "UDP", "07") })
        {
            string[] lines;
            try { lines = File.ReadAllLines("/proc/net/" + file); } catch (IOException) { continue; }
            // Each matching socket is keyed by its inode in field 9, and the local port is the hex
            // after the colon, so 0100007F:2382 gives port 9090.
            foreach (var f in lines.Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length > 9 && f[3] == state))
                sockets[f[9]] = (int.Parse(f[1][(f[1].IndexOf(':') + 1)..], NumberStyles.HexNumber), protocol);
        }
        // A socket belongs to a process when one of its /proc/<pid>/fd entries links to
        // socket:[inode]; directories whose names are not numbers are not processes and are
        // skipped.
        foreach (var process in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(process), out var pid)) continue;
            IEnumerable<string> links;
            // Processes of other users, or ones that exit meanwhile, throw here and are skipped,
            // so their ports go unlisted.
            try { links = Directory.GetFiles(Path.Combine(process, "fd")).Select(fd => new FileInfo(fd).LinkTarget ?? "").ToList(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
            foreach (var link in links)
                if (link.StartsWith("socket:[", StringComparison.Ordinal) && sockets.TryGetValue(link[8..^1], out var socket))
                    yield return (socket.Item1, socket.Item2, pid);
        }
    }

    static bool Private(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return b[0] == 10 || b[0] == 172 && b[1] is >= 16 and < 32 || b[0] == 192 && b[1] == 168;
    }

    // 100.64.0.0/10: the shared range of carrier-grade NAT and of overlay VPNs.
    static bool Shared(IPAddress address) => address.GetAddressBytes() is [100, >= 64 and < 128, ..];

    /// <summary>This machine's IPv4 addresses that friends could use, home networks first.</summary>
    internal static List<LocalAddress> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) &&
                        !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .Select(a =>
            {
                var vpn = n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel || Shared(a.Address) ||
                    new[] { "vpn", "tailscale", "zerotier", "hamachi", "radmin", "wireguard", "tun" }
                        .Any(w => (n.Name + " " + n.Description).Contains(w, StringComparison.OrdinalIgnoreCase));
                // The enum order Home, Vpn, Other is also the sort order of the final list;
                // DistinctBy runs before sorting, so an address found on two interfaces keeps the
                // label of the interface listed first.
                var kind = vpn ? AddressKind.Vpn : Private(a.Address) ? AddressKind.Home : AddressKind.Other;
                var address = a.Address.ToString();
                return new LocalAddress(address, kind switch
                {
                    AddressKind.Home => $"{address} (home network)",
                    AddressKind.Vpn => $"{address} (VPN: {n.Name})",
                    _ => $"{address} ({n.Name})",
                }, kind);
            }))
        .DistinctBy(a => a.Address).OrderBy(a => a.Kind).ToList();

    /// <summary>This network's address on the internet, as the lookup service sees it.</summary>
    internal static async Task<string> PublicAddress(CancellationToken cancel)
    {
        // A non-empty environment variable replaces the default service; an empty one is ignored.
        var service = Environment.GetEnvironmentVariable("NORRADOR_PUBLIC_ADDRESS_URL") is { Length: > 0 } set ? set : PublicAddressService;
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Request errors and the ten-second timeout are not caught here and reach the caller; Trim
        // removes surrounding whitespace such as a trailing newline.
        return (await client.GetStringAsync(service, cancel)).Trim();
    }

    /// <summary>True when the router's own internet address is private, so another NAT stands between it and the internet.</summary>
    internal static bool BehindAnotherNat(string? routerAddress) =>
        IPAddress.TryParse(routerAddress, out var address) && address.AddressFamily == AddressFamily.InterNetwork &&
        (Private(address) || Shared(address));

    /// <summary>
    /// Runs a program without a window and returns its standard output, or an empty string when it
    /// cannot start, runs past 15 seconds, or exits with a non-zero code.
    /// </summary>
    static string Run(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (process is null) return "";
            // Standard output is read asynchronously while standard error is drained, so a full
            // buffer on either pipe cannot stall the child before WaitForExit.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEnd();
            process.WaitForExit(15000);
            return process.HasExited && process.ExitCode == 0 ? output.Result : "";
        }
        catch (System.ComponentModel.Win32Exception) { return ""; }
    }

    /// <summary>
    /// Port(9090, "UDP") gives "Outbreak co-op UDP 9090"; the same text names the firewall rule and
    /// describes the router mapping.
    /// </summary>
    static string RuleName(Port port) => $"{RulePrefix} {port.Protocol} {port.Number}";

    /// <summary>Whether Windows Firewall has an inbound rule for every port.</summary>
    internal static bool FirewallRulesPresent() =>
        Ports.All(p => Run("netsh", $"advfirewall firewall show rule name=\"{RuleName(p)}\"").Length > 0);

    /// <summary>Adds the inbound rules in one elevated netsh run; false when approval is declined or it fails.</summary>
    internal static async Task<bool> AddFirewallRules()
    {
        // All add commands are joined with &, so one elevated cmd run creates every rule behind a
        // single approval prompt.
        var commands = string.Join(" & ", Ports.Select(p =>
            $"netsh advfirewall firewall add rule name=\"{RuleName(p)}\" dir=in action=allow protocol={p.Protocol} localport={p.Number}"));
        try
        {
            // Verb runas needs shell execution; declining the prompt surfaces as the
            // Win32Exception caught below.
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + commands)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            if (process is null) return false;
            await process.WaitForExitAsync();
            // cmd's exit code reflects only its last command, so the rules are checked again; that
            // check makes blocking netsh calls, so it runs on the thread pool.
            return process.ExitCode == 0 && await Task.Run(FirewallRulesPresent);
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    // The router's WAN connection service found by OpenPorts, and the mappings it accepted.
    static (Uri Control, string Service)? router;
    /// <summary>
    /// Holds only ports the router accepted: if a mapping is rejected partway, the ports mapped
    /// before it are still listed and later removed.
    /// </summary>
    static readonly List<Port> forwarded = [];

    /// <summary>Asks the router (UPnP) to forward every port to <paramref name="localAddress"/>.</summary>
    internal static async Task<Forwarding> OpenPorts(string localAddress)
    {
        // One 15-second budget covers router discovery and every SOAP call; when it expires, the
        // OperationCanceledException leads to the failure message below.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            // The router is looked up once and cached; a failed lookup leaves it null, so the next
            // call searches again.
            router ??= await FindRouter(cancel.Token);
            if (router is null)
                return new(false, "No router answered. Turn on UPnP in your router, or forward the ports by hand.", null);
            foreach (var port in Ports)
            {
                // Each port is forwarded to the same number on localAddress. An empty remote host
                // accepts any sender, and a lease of 0 asks for a mapping with no expiry. The
                // first rejected mapping ends the loop through the outer catch.
                await Soap("AddPortMapping", cancel.Token, ("NewRemoteHost", ""), ("NewExternalPort", $"{port.Number}"),
                    ("NewProtocol", port.Protocol), ("NewInternalPort", $"{port.Number}"), ("NewInternalClient", localAddress),
                    ("NewEnabled", "1"), ("NewPortMappingDescription", RuleName(port)), ("NewLeaseDuration", "0"));
                forwarded.Add(port);
            }
            string? external = null;
            // Failing to read the external address does not undo the mappings; Opened stays true
            // with a null RouterAddress.
            try { external = (await Soap("GetExternalIPAddress", cancel.Token)).Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value; }
            catch (Exception error) when (error is HttpRequestException or SocketException or OperationCanceledException or System.Xml.XmlException) { }
            return new(true, "", external);
        }
        catch (Exception error) when (error is HttpRequestException or SocketException or OperationCanceledException or System.Xml.XmlException)
        {
            return new(false, "Your router did not accept port forwarding. Forward the ports by hand, or use a VPN.", null);
        }
    }

    /// <summary>Removes the mappings OpenPorts made.</summary>
    internal static async Task ClosePorts()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Iterates a copy because entries are removed inside the loop; each port is dropped even
        // when its delete fails, so a later call does not retry it.
        foreach (var port in forwarded.ToList())
        {
            try { await Soap("DeletePortMapping", cancel.Token, ("NewRemoteHost", ""), ("NewExternalPort", $"{port.Number}"), ("NewProtocol", port.Protocol)); }
            catch (Exception error) when (error is HttpRequestException or SocketException or OperationCanceledException or System.Xml.XmlException) { }
            forwarded.Remove(port);
        }
    }

    /// <summary>
    /// Returns the control URL and service type of the first gateway that answers with a usable WAN
    /// connection service, or null when none does within three seconds.
    /// </summary>
    static async Task<(Uri, string)?> FindRouter(CancellationToken cancel)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n" +
            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        // The SSDP search goes to the multicast group; MX 2 lets devices delay their reply up to
        // two seconds, inside the three-second window set next.
        await udp.SendAsync(search, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900), cancel);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        wait.CancelAfter(TimeSpan.FromSeconds(3));
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        while (true)
        {
            UdpReceiveResult answer;
            try { answer = await udp.ReceiveAsync(wait.Token); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { return null; }
            var location = Encoding.ASCII.GetString(answer.Buffer).Split("\r\n")
                .FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))?[9..].Trim();
            if (!Uri.TryCreate(location, UriKind.Absolute, out var description)) continue;
            var device = XDocument.Parse(await client.GetStringAsync(description, cancel));
            // The first service whose type names WANIPConnection or WANPPPConnection is used; a
            // device with neither is skipped.
            var service = device.Descendants().Where(e => e.Name.LocalName == "service").FirstOrDefault(s =>
                s.Elements().Any(e => e.Name.LocalName == "serviceType" && (e.Value.Contains(":WANIPConnection:") || e.Value.Contains(":WANPPPConnection:"))));
            var type = service?.Elements().First(e => e.Name.LocalName == "serviceType").Value;
            var control = service?.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value;
            // The control URL may be relative, so it is resolved against the description URL.
            if (type is not null && control is not null) return (new Uri(description, control), type);
        }
    }

    static async Task<XDocument> Soap(string action, CancellationToken cancel, params (string Name, string Value)[] arguments)
    {
        // Works only after OpenPorts has set router.
        var (control, service) = router ?? throw new InvalidOperationException("No router was found.");
        // Argument values are XML-escaped. The action element sits in the service type's
        // namespace, and the same type and action are joined as service#action in the SOAPACTION
        // header.
        var body = $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            $"s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:{action} xmlns:u=\"{service}\">" +
            string.Concat(arguments.Select(a => $"<{a.Name}>{SecurityElement.Escape(a.Value)}</{a.Name}>")) + $"</u:{action}></s:Body></s:Envelope>";
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        using var request = new HttpRequestMessage(HttpMethod.Post, control) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
        request.Headers.Add("SOAPACTION", $"\"{service}#{action}\"");
        using var response = await client.SendAsync(request, cancel);
        // A non-success status becomes an HttpRequestException, which the callers catch.
        response.EnsureSuccessStatusCode();
        return XDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
    }
}
