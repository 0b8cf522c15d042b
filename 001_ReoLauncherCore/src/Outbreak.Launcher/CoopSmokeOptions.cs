/*
 * Holds the options for a co-op smoke-test session and sets up its folder. Prepare refuses a path
 * that already exists and records the options in session-options.json. It then creates the card
 * and work folders and overwrites a Settings snapshot with fixed test values. Optional reads a
 * flag's value from command-line arguments.
 */
namespace Outbreak.Launcher;

internal sealed record CoopSmokeOptions(
    string Folder, string Player, string Mode, string Address,
    string Room, int Seconds, bool Lobby, bool StartServer, bool AllowConcurrent)
{
    internal string AccountHome => Path.Combine(Folder, "launcher-state");
    internal string Work => Path.Combine(Folder, "work");
    internal string Card => Path.Combine(Folder, "card0");

    internal void Prepare(Settings snapshot) {
        // Checking for a file as well means any existing path is rejected, not only a folder.
        if (Directory.Exists(Folder) || File.Exists(Folder))
            throw new IOException("Use a new --test-coop-session folder; existing test evidence is preserved.");
        Directory.CreateDirectory(Folder);
        // CreateNew with FileShare.None throws if the file already exists, instead of overwriting
        // it.
        using (var stream = new FileStream(Path.Combine(Folder, "session-options.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            System.Text.Json.JsonSerializer.Serialize(stream,
                new {
                    Game = snapshot.SelectedGame, Player, Mode, Address, Room, Seconds,
                    Lobby, StartServer, AllowConcurrent, AccountHome, Work, Card
                });
        Directory.CreateDirectory(Card);
        Directory.CreateDirectory(Work);
        snapshot.SelectCard(Card);
        snapshot.CoopMode = Mode;
        // This is true only for the exact mode "host"; any other string leaves it false.
        snapshot.HostServer = Mode is "host";
        snapshot.HostAddress = snapshot.CoopHost = Address;
        snapshot.AccountUsername = Player;
        snapshot.JoinHostName = Room;
        snapshot.JoinSignupPort = 0;
        snapshot.SignupPort = AutomaticAccount.DefaultSignupPort;
        snapshot.GamePort = 9091;
        snapshot.Fullscreen = false;
        snapshot.WindowSize = 0;
        snapshot.InternalResolution = 1;
        snapshot.Anisotropy = 1;
        snapshot.AntiAliasing = false;
        snapshot.AntiAliasingMode = "off";
        snapshot.AutoForward = false;
        snapshot.ActiveMods.Clear();
        snapshot.CheatsEnabled = false;
        snapshot.EnabledCheats.Clear();
        snapshot.InputDeviceId = "keyboard";
    }

    private static string? Optional(string key, string[] args) {
        int index = Array.IndexOf(args, key);
        if (index < 0) return null;
        // A missing value, or a next token starting with "--", is an error. For example,
        // ["--room", "--lobby"] throws, while ["--room", "a"] returns "a".
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException($"{key} requires a value.");
        return args[index + 1];
    }
}
