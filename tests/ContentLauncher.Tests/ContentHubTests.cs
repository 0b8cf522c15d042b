using System.Diagnostics;

namespace ContentLauncher.Tests;

// Pulls and verifies against the stand-in hub (stubs/hub), started on a free loopback port.
public sealed class ContentHubTests : IDisposable
{
    static ContentHubTests()
    {
        // The launcher's data and blob cache go to the per-user data folder: keep them in a temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "content-launcher-tests-" + Guid.NewGuid().ToString("N")));
    }

    private static readonly string Stubs = FindStubs();
    private readonly string _dir = Directory.CreateTempSubdirectory("content-hub-").FullName;
    private readonly List<string> _log = new();
    private Process? _hub;

    private string Game => Path.Combine(_dir, "game");

    private static string FindStubs()
    {
        for (string? d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
            if (File.Exists(Path.Combine(d, "stubs", "hub", "hub.py"))) return Path.Combine(d, "stubs");
        throw new InvalidOperationException("stubs/hub not found above " + AppContext.BaseDirectory);
    }

    private static Process Python(params string[] args)
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    // Publishes the given game-relative files as one signed revision and serves it.
    private string Publish(params (string Path, string Text)[] files)
    {
        string src = Path.Combine(_dir, "src"), hubDir = Path.Combine(_dir, "hub");
        foreach (var f in files)
        {
            string p = Path.Combine(src, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, f.Text);
        }
        using (Process pack = Python(Path.Combine(Stubs, "hub", "make_pack.py"), hubDir, "--src", src))
        {
            pack.WaitForExit();
            Assert.True(pack.ExitCode == 0, pack.StandardError.ReadToEnd());
        }
        _hub = Python(Path.Combine(Stubs, "hub", "hub.py"), hubDir, "--port", "0");
        string? first = _hub.StandardOutput.ReadLine();
        Assert.True(first != null && first.StartsWith("hub http://127.0.0.1:"), first ?? _hub.StandardError.ReadToEnd());
        _hub.ErrorDataReceived += (s, e) => { };
        _hub.BeginErrorReadLine();
        Directory.CreateDirectory(Path.Combine(Game, "Mods"));
        return first.Substring(4);
    }

    private BTO_ContentClient.PullResult Pull(string hub) => BTO_ContentClient.Pull(hub, Game, null, _log.Add, false, () => false);

    [Fact]
    public void PullThenVerify()
    {
        string hub = Publish(("Mods/zz_Overhaul/ModInfo.xml", "<xml><Name value=\"zz_Overhaul\"/></xml>"),
            ("Mods/zz_Overhaul/Config/items.xml", "<configs/>"));

        var pull = Pull(hub);
        Assert.True(pull.Ok && pull.Complete, string.Join("\n", _log));
        Assert.Equal(2, pull.Downloaded);
        string items = Path.Combine(Game, "Mods", "zz_Overhaul", "Config", "items.xml");
        Assert.Equal("<configs/>", File.ReadAllText(items));

        var clean = BTO_ContentClient.Verify(hub, Game, true, _log.Add, null, null);
        Assert.True(clean.CdnOk);
        Assert.Equal((1, 0), (clean.Revision, clean.Mismatch));

        File.WriteAllText(items, "<configs>");
        var damaged = BTO_ContentClient.Verify(hub, Game, true, _log.Add, null, null);
        Assert.Equal(1, damaged.Mismatch);
        Assert.Contains("Mods/zz_Overhaul/Config/items.xml", damaged.Text);

        // A .part that already holds the whole blob (a pause right after the last chunk) is taken, not range-requested past its end.
        string sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("<configs/>"u8));
        string blob = Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, sha, SearchOption.AllDirectories).Single();
        File.Move(blob, blob + ".part");
        File.Delete(items);
        Assert.True(Pull(hub).Ok, string.Join("\n", _log));
        Assert.Equal("<configs/>", File.ReadAllText(items));
    }

    [Fact]
    public void FilesWithTheSameContentArePulledInParallelLanes()
    {
        string same = new string('x', 4 << 20);
        string hub = Publish(Enumerable.Range(0, 8).Select(i => ($"Mods/zz_Overhaul/Same{i}.txt", same)).ToArray());

        // Eight lanes fetch the one blob: each file is in place after the first pass, with no repair pass.
        var pull = Pull(hub);
        Assert.True(pull.Ok && pull.Complete, string.Join("\n", _log));
        Assert.Contains("content post-check clean pass=0 files=8", _log);
    }

    [Fact]
    public void PointerWithWrongSignatureIsRefused()
    {
        string hub = Publish(("Mods/zz_Overhaul/ModInfo.xml", "<xml/>"));
        File.AppendAllText(Path.Combine(_dir, "hub", "content", "latest.json"), " ");

        var pull = Pull(hub);
        Assert.False(pull.Ran);
        Assert.Contains("latest.json signature rejected", _log);
        Assert.False(File.Exists(Path.Combine(Game, "Mods", "zz_Overhaul", "ModInfo.xml")));

        File.Delete(Path.Combine(_dir, "hub", "content", "latest.json.sig"));
        Assert.False(Pull(hub).Ran);
        Assert.Contains("latest.json.sig missing", _log);
    }

    [Fact]
    public void SetWithPathOutsideModsIsRefused()
    {
        string hub = Publish(("Mods/zz_Overhaul/ModInfo.xml", "<xml/>"), ("Data/Config/items.xml", "<configs/>"));

        var pull = Pull(hub);
        Assert.False(pull.Ok);
        Assert.Contains(_log, l => l.Contains("unsafe path Data/Config/items.xml"));
        Assert.False(File.Exists(Path.Combine(Game, "Data", "Config", "items.xml")));
        Assert.False(File.Exists(Path.Combine(Game, "Mods", "zz_Overhaul", "ModInfo.xml")));
    }

    [Fact]
    public void CommandLinePullsOnlyIntoAGameFolder()
    {
        string hub = Publish(("Mods/zz_Overhaul/ModInfo.xml", "<xml/>"));
        Directory.CreateDirectory(Path.Combine(Game, "Mods", "BTO_Hub"));
        File.WriteAllText(Path.Combine(Game, "Mods", "BTO_Hub", "hub.json"), "{\"cdnUrl\": \"" + hub + "\"}");
        string mod = Path.Combine(Game, "Mods", "zz_Overhaul", "ModInfo.xml");

        Assert.Equal(2, LauncherCliHost.Main(["--game", Game]));
        Assert.False(File.Exists(mod));

        File.WriteAllText(Path.Combine(Game, "7DaysToDie.x86_64"), "");
        Assert.Equal(0, LauncherCliHost.Main(["--game", Game]));
        Assert.Equal("<xml/>", File.ReadAllText(mod));
    }

    public void Dispose()
    {
        if (_hub != null) { try { _hub.Kill(); _hub.WaitForExit(); } catch (InvalidOperationException) { } _hub.Dispose(); }
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
